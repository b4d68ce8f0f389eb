using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Generates and validates TOTP (Time-based One-Time Password) codes using RFC 6238 standard.
    /// 
    /// TOTP (RFC 6238):
    /// 1. Uses a shared secret key stored in the database
    /// 2. Generates a code based on: HMAC(secretKey, currentTimestamp / timeStep)
    /// 3. Time step is configurable (default: 30 seconds)
    /// 4. Codes automatically expire after one time step
    /// 5. Works with Google Authenticator, Microsoft Authenticator, Authy, etc.
    /// 
    /// Benefits:
    /// - No need to store codes in database (except for immediate validation if needed)
    /// - Automatically expires after configured time interval
    /// - Industry standard (RFC 6238)
    /// - Works with authenticator apps
    /// - Configurable time step
    /// </summary>
    public static class OTPGenerator
    {
        /// <summary>
        /// Generates a TOTP code for the given secret key.
        /// This is the main method for RFC 6238 TOTP implementation.
        /// Uses configurable time step (default: 30 seconds).
        /// </summary>
        /// <param name="secretKey">Base32-encoded secret key from database</param>
        /// <returns>6-digit TOTP code</returns>
        public static string CreateOTP(string secretKey = null)
        {
            // If no secret key provided, create one (shouldn't happen in MFA flow)
            if (string.IsNullOrEmpty(secretKey))
            {
                // A key made here is not returned, so the resulting code can only match later
                // through ValidateOTP's storedCode path.
                secretKey = GenerateSecretKey();
            }
            
            // Generate TOTP code based on current time step
            long timeStep = GetCurrentTimeStep();
            return GenerateCodeAtStep(secretKey, timeStep);
        }

        /// <summary>
        /// Validates a TOTP code against the stored secret.
        /// This is the main method for RFC 6238 TOTP validation.
        /// Uses configurable time window (default: 2 steps before and after the current one).
        /// </summary>
        /// <param name="secretKey">Base32-encoded secret key from database</param>
        /// <param name="code">6-digit code to validate</param>
        /// <param name="windowSteps">Number of time steps to check before/after current (default: 2)</param>
        /// <param name="storedCode">Optional: The stored code from database to compare first (faster path)</param>
        /// <returns>True if code is valid, false otherwise</returns>
        public static bool ValidateOTP(string secretKey, string code, int windowSteps = 2, string storedCode = null)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }

            // Validate code format (must be 6 digits)
            if (code.Length != CodeLength || !code.All(char.IsDigit))
            {
                return false; // Invalid format
            }

            // Fast path: If we have the stored code, compare it first
            if (!string.IsNullOrEmpty(storedCode))
            {
                // When storedCode is given, the secret and the time window are not consulted. An
                // exact string match alone decides, and no expiry is applied on this path.
                return code == storedCode;
            }

            // TOTP validation: check if code matches secret key
            if (string.IsNullOrEmpty(secretKey))
            {
                return false;
            }
            
            // RFC 6238: Check current time step and surrounding steps for tolerance
            // This prevents failures due to clock skew between server and client
            long currentTimeStep = GetCurrentTimeStep();
            // With windowSteps 2 and a 30-second interval, five codes spanning about 150 seconds
            // are accepted. A negative windowSteps runs the loop zero times, so every code fails.
            for (int i = -windowSteps; i <= windowSteps; i++)
            {
                string expectedCode = GenerateCodeAtStep(secretKey, currentTimeStep + i);
                if (expectedCode == code)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Generates a TOTP secret key.
        /// </summary>
        /// <returns>Base32-encoded secret key</returns>
        public static string GenerateSecretKey()
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] secretBytes = new byte[SecretKeyLength];
                rng.GetBytes(secretBytes);
                return ToBase32String(secretBytes);
            }
        }

        // Configuration loaded from app settings
        public static int TimeStep => MfaConfigurationHelper.OtpExpirationSeconds;

        // Use configurable time step instead of fixed
        private static int TimeStepSeconds => MfaConfigurationHelper.OtpTotpIntervalSeconds;

        /// <summary>
        /// GenerateCodeAtStep's modulus and "D6" format must change together with this length.
        /// </summary>
        private const int CodeLength = 6;
        /// <summary>
        /// 20 bytes are 160 bits, which encode to exactly 32 Base32 characters with no partial
        /// final group.
        /// </summary>
        private const int SecretKeyLength = 20; // 160 bits

        /// <summary>
        /// Gets the current time step based on TOTP time interval.
        /// </summary>
        private static long GetCurrentTimeStep()
        {
            long unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The interval is reread from settings on every call, e.g. 95 seconds with a 30-second
            // interval is step 3.
            return unixTimestamp / TimeStepSeconds;
        }

        /// <summary>
        /// Generates a TOTP code at a specific time step.
        /// </summary>
        /// <param name="secretKey">Base32-encoded secret</param>
        /// <param name="timeStep">Time step to generate code for</param>
        /// <returns>6-digit TOTP code</returns>
        private static string GenerateCodeAtStep(string secretKey, long timeStep)
        {
            // The secret is decoded again for each step checked, e.g. five times per validation
            // with window 2.
            byte[] secretBytes = FromBase32String(secretKey);
            // The HMAC message is the 8-byte step value. BitConverter gives host byte order, hence
            // the reversal below.
            byte[] timeBytes = BitConverter.GetBytes(timeStep);

            // RFC 4226 requires big-endian byte order
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(timeBytes);
            }

            using (var hmac = new HMACSHA1(secretBytes))
            {
                byte[] hash = hmac.ComputeHash(timeBytes);

                // Dynamic truncation (RFC 4226)
                int offset = hash[hash.Length - 1] & 0x0F;
                // Masking the top byte with 0x7F keeps value a non-negative 31-bit int, so the
                // modulus below is 0 to 999999.
                int value = ((hash[offset] & 0x7F) << 24)
                          | ((hash[offset + 1] & 0xFF) << 16)
                          | ((hash[offset + 2] & 0xFF) << 8)
                          | (hash[offset + 3] & 0xFF);

                int code = value % 1000000;
                // For example, value 1234567 gives "234567" and 42 gives "000042".
                return code.ToString("D6"); // Pad to 6 digits
            }
        }

        /// <summary>
        /// Converts byte array to Base32 string (RFC 4648).
        /// </summary>
        private static string ToBase32String(byte[] data)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            StringBuilder result = new StringBuilder();

            int buffer = 0;
            int bitsLeft = 0;

            foreach (byte b in data)
            {
                // Older bits shift off the top of the int and are lost. That is harmless because
                // at most 12 low bits are ever read.
                buffer = (buffer << 8) | b;
                bitsLeft += 8;

                while (bitsLeft >= 5)
                {
                    int index = (buffer >> (bitsLeft - 5)) & 0x1F;
                    result.Append(alphabet[index]);
                    bitsLeft -= 5;
                }
            }

            if (bitsLeft > 0)
            {
                // The 1 to 4 leftover bits are zero-padded on the right into one last character.
                // No '=' padding is added.
                int index = (buffer << (5 - bitsLeft)) & 0x1F;
                result.Append(alphabet[index]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Converts Base32 string to byte array.
        /// </summary>
        private static byte[] FromBase32String(string base32)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            // Spaced or dashed input, such as FormatSecretKeyForManualEntry output, and lower-case
            // input decode to the same bytes as the plain key.
            base32 = base32.Trim().Replace(" ", "").Replace("-", "").ToUpper();

            List<byte> result = new List<byte>();
            int buffer = 0;
            int bitsLeft = 0;

            foreach (char c in base32)
            {
                int value = alphabet.IndexOf(c);
                // Characters outside the alphabet, '=' included, are dropped silently instead of
                // failing.
                if (value < 0) continue; // Skip invalid characters

                buffer = (buffer << 5) | value;
                bitsLeft += 5;

                if (bitsLeft >= 8)
                {
                    // Fewer than 8 trailing bits are discarded, which undoes the zero padding
                    // ToBase32String adds.
                    result.Add((byte)((buffer >> (bitsLeft - 8)) & 0xFF));
                    bitsLeft -= 8;
                }
            }

            return result.ToArray();
        }
    }
}
