/*
 * Manages a user's TOTP authenticator devices and two-factor flag through the shared PostgreSQL
 * entity context. Enrollment runs in order: setup stores an active, unverified device with a new
 * secret and returns QR and manual-entry data. That data can be rebuilt for the pending device,
 * and a valid code then marks the device verified. The first verified device becomes primary and
 * turns on TwoFactorEnabled. Other methods list, rename, promote, delete, deactivate or reactivate
 * devices and report status. Missing records raise plain exceptions with short messages, and each
 * write path commits with a single SaveChanges.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Configuration;
using System.Security.Claims;

namespace WelveRio.RepositoryHelpers
{
    public class MfaRepositoryPostgreSQLHelper : IMfaRepositoryPostgreSQLHelper
    {
        /// <summary>
        /// Injected and used by every method; tracked changes reach the database only when a method
        /// calls SaveChanges.
        /// </summary>
        private readonly PostgreSQLEQQueryEntities _context;

        public MfaRepositoryPostgreSQLHelper(PostgreSQLEQQueryEntities context)
        {
            _context = context;
        }

        /// <summary>
        /// Rebuilds the setup data for a device created by SetupAuthenticatorPostgreSQL but not yet
        /// verified, so the QR code can be shown again without a new secret. Unlike setup, the
        /// response leaves DeviceId unset.
        /// </summary>
        public SetupAuthenticatorResponse GetPendingDevicePostgreSQL(Guid deviceId, string userId)
        {
            var user = _context.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId);
            if (user == null) throw new Exception("User not found");

            var device = _context.tQQMfaDevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive && !d.IsVerified);

            if (device == null) throw new Exception("Pending device not found");

            // The account label falls back to UserName when Email is null, and the same expression
            // fills AccountName so the QR code and response agree.
            var totpUri = QRCodeHelper.GenerateTotpUri(device.SecretKey, user.Email ?? user.UserName, "PELRIMEX");
            var qrCodeDataUri = QRCodeHelper.GenerateQRCodeDataUri(totpUri, 10);
            var manualEntryKey = QRCodeHelper.FormatSecretKeyForManualEntry(device.SecretKey);

            return new SetupAuthenticatorResponse
            {
                SecretKey = device.SecretKey,
                ManualEntryKey = manualEntryKey,
                QrCodeDataUri = qrCodeDataUri,
                AccountName = user.Email ?? user.UserName
            };
        }
        /// <summary>
        /// Setup authenticator app for a user
        /// </summary>
        public SetupAuthenticatorResponse SetupAuthenticatorPostgreSQL(string userId)
        {
            // Get user
            var user = _context.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId);
            // The user is checked before any insert, so an unknown id never leaves a device row
            // behind.
            if (user == null) throw new Exception("User not found");

            // Generate secret key
            var secretKey = OTPGenerator.GenerateSecretKey();
            // The id is made here so it can be returned and passed back to
            // VerifyAuthenticatorPostgreSQL.
            var deviceId = Guid.NewGuid();

            // Create device record
            var device = new tQQMfaDevice
            {
                Id = deviceId,
                UserId = userId,
                DeviceType = "TOTP",
                DeviceName = "Authenticator App",
                SecretKey = secretKey,
                IsActive = true,
                IsVerified = false,
                IsPrimary = false,
                CreatedAt = DateTime.UtcNow
            };

            _context.tQQMfaDevices.Add(device);
            // The device is saved before the QR data is built. Each call adds another pending
            // device, and earlier ones stay pending under their own ids.
            _context.SaveChanges();

            // Generate TOTP URI and QR code
            var totpUri = QRCodeHelper.GenerateTotpUri(secretKey, user.Email ?? user.UserName, "PELRIMEX");
            var qrCodeDataUri = QRCodeHelper.GenerateQRCodeDataUri(totpUri, 10);
            var manualEntryKey = QRCodeHelper.FormatSecretKeyForManualEntry(secretKey);

            return new SetupAuthenticatorResponse
            {
                DeviceId = deviceId,
                SecretKey = secretKey,
                ManualEntryKey = manualEntryKey,
                QrCodeDataUri = qrCodeDataUri,
                AccountName = user.Email ?? user.UserName
            };
        }

        /// <summary>
        /// Verify authenticator setup
        /// </summary>
        public BooleanViewModel VerifyAuthenticatorPostgreSQL(string userId, string code, Guid deviceId)
        {
            // Get device
            var device = _context.tQQMfaDevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive && !d.IsVerified);

            // Only active, unverified devices match, so verifying the same device twice fails here
            // with "Device not found".
            if (device == null) throw new Exception("Device not found");

            // Validate OTP
            if (!OTPGenerator.ValidateOTP(device.SecretKey, code, 2, null))
                throw new Exception("Invalid verification code");

            // Mark as verified
            device.IsVerified = true;
            // On an invalid code the exception above is thrown before any field changes, so the
            // device stays pending.
            device.LastUsedAt = DateTime.UtcNow;

            // If this is the first verified device, make it primary and enable TwoFactor
            var hasOtherVerified = _context.tQQMfaDevices.Any(d => 
                d.UserId == userId && d.IsVerified && d.Id != deviceId);

            if (!hasOtherVerified)
            {
                device.IsPrimary = true;

                // Enable TwoFactor in AspNetUsers
                var user = _context.tQQAspNetUsers.Find(userId);
                // If the user row is missing, the device is still saved as verified, but no flag
                // is changed.
                if (user != null)
                {
                    user.TwoFactorEnabled = true;
                    _context.tQQAspNetUsers.Attach(user);
                    _context.Entry(user).State = EntityState.Modified;
                }
            }

            _context.tQQMfaDevices.Attach(device);
            // Marking the entry Modified makes SaveChanges write all of the device's columns, not
            // only the changed ones.
            _context.Entry(device).State = EntityState.Modified;
            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// Get user's MFA devices
        /// </summary>
        public List<MfaDeviceViewModel> GetDevicesPostgreSQL(string userId)
        {
            // Sorting puts the primary device first, then verified before pending, then newest
            // first. With a primary, an older verified and a newer pending device, the order is
            // primary, verified, pending. Inactive devices are left out.
            var devices = _context.tQQMfaDevices
                .Where(d => d.UserId == userId && d.IsActive)
                .OrderByDescending(d => d.IsPrimary)
                .ThenByDescending(d => d.IsVerified)
                .ThenByDescending(d => d.CreatedAt)
                .Select(d => new MfaDeviceViewModel
                {
                    Id = d.Id,
                    DeviceName = d.DeviceName,
                    DeviceType = d.DeviceType,
                    IsVerified = d.IsVerified,
                    IsPrimary = d.IsPrimary,
                    CreatedAt = d.CreatedAt,
                    LastUsedAt = d.LastUsedAt
                })
                .ToList();

            return devices;
        }

        /// <summary>
        /// Update device (name or primary status)
        /// </summary>
        public BooleanViewModel UpdateDevicePostgreSQL(string userId, Guid deviceId, UpdateDeviceRequest request)
        {
            // Any active device matches, verified or not, so a pending device can also be renamed.
            var device = _context.tQQMfaDevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive);

            if (device == null) throw new Exception("Device not found");

            // Update device name if provided
            if (!string.IsNullOrEmpty(request.DeviceName))
                device.DeviceName = request.DeviceName;

            // Update primary status if provided
            if (request.IsPrimary.HasValue && request.IsPrimary.Value)
            {
                // Unset primary from other devices
                var otherPrimaries = _context.tQQMfaDevices
                    .Where(d => d.UserId == userId && d.IsActive && d.Id != deviceId && d.IsVerified)
                    .ToList();

                // These devices are tracked by the query, so clearing their flag is saved by the
                // same SaveChanges without an explicit Attach.
                foreach (var other in otherPrimaries)
                {
                    other.IsPrimary = false;
                }

                device.IsPrimary = true;
            }

            _context.tQQMfaDevices.Attach(device);
            _context.Entry(device).State = EntityState.Modified;
            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// Remove/deactivate MFA device
        /// </summary>
        public BooleanViewModel RemoveDevicePostgreSQL(string userId, Guid deviceId)
        {
            // IsActive is not checked, so deactivated devices can also be removed.
            var device = _context.tQQMfaDevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId);

            if (device == null) throw new Exception("Device not found");

            // When removing the primary device, promote the most recently used verified device
            if (device.IsPrimary)
            {
                // The candidate may be inactive, since only verification is required. Of two
                // verified devices last used yesterday and last week, yesterday's becomes primary.
                // With no candidate, no device stays primary and TwoFactorEnabled is not changed.
                var secondaryDevice = _context.tQQMfaDevices
                    .Where(d => d.UserId == userId && d.IsVerified && d.Id != deviceId)
                    .OrderByDescending(d => d.LastUsedAt)
                    .FirstOrDefault();

                if (secondaryDevice != null)
                {
                    secondaryDevice.IsPrimary = true;
                    _context.tQQMfaDevices.Attach(secondaryDevice);
                    _context.Entry(secondaryDevice).State = EntityState.Modified;
                }
            }

            // Hard delete (remove from database entirely)
            _context.tQQMfaDevices.Remove(device);
            // The promotion and the delete are committed together.
            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// Disable user MFA
        /// </summary>
        public BooleanViewModel DisableMfaPostgreSQL(string userId)
        {
            var user = _context.tQQAspNetUsers.Find(userId);
            if (user == null) throw new Exception("User not found");

            user.TwoFactorEnabled = false;
            _context.tQQAspNetUsers.Attach(user);
            // The flag change and the device deactivations below are committed by one SaveChanges.
            _context.Entry(user).State = EntityState.Modified;

            // Deactivate all devices
            var devices = _context.tQQMfaDevices
                .Where(d => d.UserId == userId && d.IsActive)
                .ToList();

            // Pending unverified devices are deactivated too. Rows are kept rather than deleted,
            // so EnableMfaPostgreSQL can bring verified ones back.
            foreach (var device in devices)
            {
                device.IsActive = false;
                _context.tQQMfaDevices.Attach(device);
                _context.Entry(device).State = EntityState.Modified;
            }

            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// Enable user MFA
        /// </summary>
        public BooleanViewModel EnableMfaPostgreSQL(string userId)
        {
            var user = _context.tQQAspNetUsers.Find(userId);
            if (user == null) throw new Exception("User not found");

            // The flag is turned on even when the user has no verified device to reactivate.
            user.TwoFactorEnabled = true;
            _context.tQQAspNetUsers.Attach(user);
            _context.Entry(user).State = EntityState.Modified;

            // Reactivate verified devices
            var devices = _context.tQQMfaDevices
                .Where(d => d.UserId == userId && !d.IsActive && d.IsVerified)
                .ToList();

            foreach (var device in devices)
            {
                device.IsActive = true;
                _context.tQQMfaDevices.Attach(device);
                _context.Entry(device).State = EntityState.Modified;
            }

            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// Get MFA status for user
        /// </summary>
        public MfaStatusResponse GetMfaStatusPostgreSQL(string userId)
        {
            // A missing user does not throw; the MFA flag is then reported as false.
            var user = _context.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId);
            bool isTwoFactorEnabled = false;
            bool hasAuthenticatorApp = false;
            bool isAuthenticatorVerified = false;

            if (user != null)
            {
                isTwoFactorEnabled = user.TwoFactorEnabled;
            }

            // Check for TOTP device
            var totpDevice = _context.tQQMfaDevices
                .Where(d => d.UserId == userId && d.DeviceType == "TOTP" && d.IsActive)
                .OrderByDescending(d => d.IsVerified)
                .FirstOrDefault();

            if (totpDevice != null)
            {
                hasAuthenticatorApp = true;
                isAuthenticatorVerified = totpDevice.IsVerified;
            }

            return new MfaStatusResponse
            {
                IsMfaEnabled = isTwoFactorEnabled,
                HasAuthenticatorApp = hasAuthenticatorApp,
                IsAuthenticatorVerified = isAuthenticatorVerified,
                OtpEnabled = MfaConfigurationHelper.OtpEnabled
            };
        }

        /// <summary>
        /// Cleanup expired MFA records
        /// </summary>
        public CleanupResponse CleanupExpiredRecordsPostgreSQL()
        {
            try
            {
                int deletedSessions = 0;
                int deletedCodes = 0;

               return new CleanupResponse
                {
                    DeletedSessions = deletedSessions,
                    DeletedCodes = deletedCodes,
                    TotalDeleted = deletedSessions + deletedCodes,
                    CleanupTime = DateTime.UtcNow
                };
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with a prefixed message, and the original exception is
                // kept as the inner exception.
                throw new Exception($"Error cleaning up expired records: {ex.Message}", ex);
            }
        }
    }
}
