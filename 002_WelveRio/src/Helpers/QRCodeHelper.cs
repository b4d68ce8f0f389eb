using System;
using System.IO;
using System.Linq;
using System.Web;
using QRCoder;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Helper class for generating QR codes for TOTP setup.
    /// QR codes are used to share TOTP secret keys with authenticator apps.
    /// </summary>
    public static class QRCodeHelper
    {
        /// <summary>
        /// Generates a TOTP URI (otpauth://totp/...) for QR code generation.
        /// Format: otpauth://totp/Issuer:AccountName?secret=SECRET&issuer=Issuer
        /// </summary>
        /// <param name="secretKey">Base32-encoded TOTP secret key</param>
        /// <param name="accountName">Account name (e.g., email address)</param>
        /// <param name="issuer">Issuer name (default: "PELRIMEX")</param>
        /// <returns>TOTP URI string</returns>
        public static string GenerateTotpUri(string secretKey, string accountName, string issuer = "PELRIMEX")
        {
            // Empty input throws ArgumentNullException just like null, for both arguments.
            if (string.IsNullOrEmpty(secretKey))
                throw new ArgumentNullException(nameof(secretKey));
            if (string.IsNullOrEmpty(accountName))
                throw new ArgumentNullException(nameof(accountName));

            // URL encode account name and issuer
            string encodedAccountName = Uri.EscapeDataString(accountName);
            // issuer is not checked here, and Uri.EscapeDataString throws ArgumentNullException
            // for null.
            string encodedIssuer = Uri.EscapeDataString(issuer);

            // Build TOTP URI
            string totpUri = $"otpauth://totp/{encodedIssuer}:{encodedAccountName}?secret={secretKey}&issuer={encodedIssuer}";
            return totpUri;
        }

        /// <summary>
        /// Generates a QR code as a base64-encoded PNG image.
        /// </summary>
        /// <param name="totpUri">TOTP URI to encode in QR code</param>
        /// <param name="pixelsPerModule">Size of each QR code module in pixels (default: 10)</param>
        /// <returns>Base64-encoded PNG image string (without data URL prefix)</returns>
        public static string GenerateQRCodeBase64(string totpUri, int pixelsPerModule = 10)
        {
            if (string.IsNullOrEmpty(totpUri))
                throw new ArgumentNullException(nameof(totpUri));

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                // Level Q lets the code be read with roughly a quarter of its modules damaged, at
                // the cost of a denser symbol.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(totpUri, QRCodeGenerator.ECCLevel.Q);
                using (QRCode qrCode = new QRCode(qrCodeData))
                {
                    // Image size scales linearly with pixelsPerModule.
                    using (System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(pixelsPerModule))
                    {
                        // Convert bitmap to base64
                        using (MemoryStream ms = new MemoryStream())
                        {
                            qrCodeImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            byte[] imageBytes = ms.ToArray();
                            return Convert.ToBase64String(imageBytes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates a QR code as a data URL (data:image/png;base64,...) that can be used directly in img src.
        /// </summary>
        /// <param name="totpUri">TOTP URI to encode in QR code</param>
        /// <param name="pixelsPerModule">Size of each QR code module in pixels (default: 10)</param>
        /// <returns>Data URL string for use in HTML img src attribute</returns>
        public static string GenerateQRCodeDataUri(string totpUri, int pixelsPerModule = 10)
        {
            // This is the same PNG as GenerateQRCodeBase64, with the data URL prefix added.
            string base64 = GenerateQRCodeBase64(totpUri, pixelsPerModule);
            return $"data:image/png;base64,{base64}";
        }

        /// <summary>
        /// Generates QR code from TOTP secret key and account information.
        /// Convenience method that combines TOTP URI generation and QR code generation.
        /// </summary>
        /// <param name="accountName">Account name (e.g., email or company name)</param>
        /// <param name="issuer">Issuer name (default: "PELRIMEX")</param>
        /// <param name="secretKey">Output parameter: the generated TOTP secret key</param>
        /// <returns>Base64-encoded PNG image QR code</returns>
        public static string GenerateQRCodeForNewDevice(string accountName, string issuer, out string secretKey)
        {
            // Generate new TOTP secret key
            secretKey = OTPGenerator.GenerateSecretKey();

            // Generate TOTP URI
            string totpUri = GenerateTotpUri(secretKey, accountName, issuer);

            // Generate QR code
            return GenerateQRCodeBase64(totpUri);
        }

        /// <summary>
        /// Formats TOTP secret key as human-readable string (with spaces) for manual entry.
        /// </summary>
        /// <param name="secretKey">Base32-encoded secret key</param>
        /// <returns>Formatted secret key with spaces every 4 characters</returns>
        public static string FormatSecretKeyForManualEntry(string secretKey)
        {
            // Unlike the other methods here, null or empty returns an empty string instead of
            // throwing.
            if (string.IsNullOrEmpty(secretKey))
                return string.Empty;

            // Add spaces every 4 characters for readability
            string formatted = "";
            // For example, "ABCDEFGHIJ" becomes "ABCD EFGH IJ". FromBase32String strips the spaces
            // again.
            for (int i = 0; i < secretKey.Length; i++)
            {
                if (i > 0 && i % 4 == 0)
                    formatted += " ";
                formatted += secretKey[i];
            }
            return formatted;
        }
    }
}
