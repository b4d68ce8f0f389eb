/*
 * Keeps a user's TOTP authenticator devices and two-factor flag in step, using one injected Entity
 * Framework context for every read and write. Setup creates an active, unverified device with a
 * fresh secret and returns QR and manual-entry data. GetPendingDevice rebuilds that data while the
 * device is still unverified, and verification then confirms it with a code. The remaining methods
 * list, rename, promote and delete devices, switch MFA off or on, and report status. Each write
 * method calls SaveChanges once at its end, and lookup failures throw a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.RepositoryHelpers
{
    public class MfaRepositoryMySQLHelper : IMfaRepositoryMySQLHelper
    {
        /// <summary>
        /// Shared by all methods, so entities loaded in one call stay tracked for the rest of that
        /// call and are written together by its single SaveChanges.
        /// </summary>
        private readonly MySQLEQQueryEntities _context;

        public MfaRepositoryMySQLHelper(MySQLEQQueryEntities context)
        {
            _context = context;
        }

        #region Authenticator Setup

        /// <summary>
        /// Rebuilds the setup payload for a device that is still active and unverified, so the same
        /// QR code can be shown again. Unlike setup, it returns no DeviceId, because the caller
        /// already supplied it.
        /// </summary>
        public SetupAuthenticatorResponse GetPendingDeviceMySQL(Guid deviceId, string userId)
        {
            var user = _context.tqqaspnetusers.FirstOrDefault(u => u.Id == userId);
            if (user == null) throw new Exception("User not found");

            // Because of the IsActive and !IsVerified filters, this throws for a device that has
            // been verified, or that was deactivated by DisableMfaMySQL.
            var existingDevice = _context.tqqmfadevices.FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive && !d.IsVerified);
            if (existingDevice == null) throw new Exception("Pending device not found");

            // The account label is the email, or the user name when the email is null.
            string accountName = user.Email ?? user.UserName;
            string totpUri = QRCodeHelper.GenerateTotpUri(existingDevice.SecretKey, accountName, "PELRIMEX");
            string qrCodeDataUri = QRCodeHelper.GenerateQRCodeDataUri(totpUri, 10);
            string manualEntryKey = QRCodeHelper.FormatSecretKeyForManualEntry(existingDevice.SecretKey);

            return new SetupAuthenticatorResponse
            {
                SecretKey = existingDevice.SecretKey,
                ManualEntryKey = manualEntryKey,
                QrCodeDataUri = qrCodeDataUri,
                AccountName = accountName
            };
        }

        /// <summary>
        /// Each call adds a new device row, so repeated setup calls leave several pending devices
        /// for the same user.
        /// </summary>
        public SetupAuthenticatorResponse SetupAuthenticatorMySQL(string userId)
        {
            var user = _context.tqqaspnetusers.FirstOrDefault(u => u.Id == userId);
            if (user == null) throw new Exception("User not found");

            string secretKey = OTPGenerator.GenerateSecretKey();
            Guid deviceId = Guid.NewGuid();

            var device = new tqqmfadevice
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

            _context.tqqmfadevices.Add(device);
            // The device is saved before the QR data is built, so if the QR helpers throw, the
            // pending row still exists.
            _context.SaveChanges();

            string accountName = user.Email ?? user.UserName;
            string totpUri = QRCodeHelper.GenerateTotpUri(secretKey, accountName, "PELRIMEX");
            string qrCodeDataUri = QRCodeHelper.GenerateQRCodeDataUri(totpUri, 10);
            string manualEntryKey = QRCodeHelper.FormatSecretKeyForManualEntry(secretKey);

            return new SetupAuthenticatorResponse
            {
                DeviceId = deviceId,
                SecretKey = secretKey,
                ManualEntryKey = manualEntryKey,
                QrCodeDataUri = qrCodeDataUri,
                AccountName = accountName
            };
        }

        /// <summary>
        /// Confirms a pending device by checking a code against its stored secret, then marks it
        /// verified and records the time.
        /// </summary>
        public BooleanViewModel VerifyAuthenticatorMySQL(string userId, string code, Guid deviceId)
        {
            var device = _context.tqqmfadevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive && !d.IsVerified);

            if (device == null) throw new Exception("Device not found");

            if (!OTPGenerator.ValidateOTP(device.SecretKey, code, 2, null))
                throw new Exception("Invalid verification code");

            device.IsVerified = true;
            device.LastUsedAt = DateTime.UtcNow;

            // Counts verified devices of any IsActive state. For example, a user whose only other
            // verified device is inactive gets true here, so the new device is not made primary
            // and TwoFactorEnabled is not set.
            bool hasOtherVerifiedDevices = _context.tqqmfadevices
                .Any(d => d.UserId == userId && d.IsVerified && d.Id != deviceId);

            if (!hasOtherVerifiedDevices)
            {
                device.IsPrimary = true;
                // Find returns the tracked entity if present. Setting its state to Modified makes
                // the whole row be written, not just the changed flag.
                var user = _context.tqqaspnetusers.Find(userId);
                if (user != null)
                {
                    user.TwoFactorEnabled = true;
                    _context.tqqaspnetusers.Attach(user);
                    _context.Entry(user).State = System.Data.Entity.EntityState.Modified;
                }
            }

            _context.tqqmfadevices.Attach(device);
            _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            // The device and user updates are committed in this one call.
            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        #endregion

        #region Device Management

        public List<MfaDeviceViewModel> GetDevicesMySQL(string userId)
        {
            // Lists active devices with the primary device first, then verified before pending,
            // then newest first. For example, a primary device from last year comes before a
            // verified device added today.
            var devices = _context.tqqmfadevices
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
        /// Only active devices owned by the user can be updated.
        /// </summary>
        public BooleanViewModel UpdateDeviceMySQL(string userId, Guid deviceId, UpdateDeviceRequest request)
        {
            var device = _context.tqqmfadevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive);

            if (device == null) throw new Exception("Device not found");

            // A null or empty name leaves the current name unchanged.
            if (!string.IsNullOrEmpty(request.DeviceName))
                device.DeviceName = request.DeviceName;

            // A false or null IsPrimary changes nothing, so this method can promote a device but
            // never demote one.
            if (request.IsPrimary.HasValue && request.IsPrimary.Value)
            {
                // This selects every other active, verified device, not only the current primary,
                // and clears the flag on each. They are tracked, so SaveChanges writes them
                // without Attach.
                var otherPrimaryDevices = _context.tqqmfadevices
                    .Where(d => d.UserId == userId && d.IsActive && d.Id != deviceId && d.IsVerified)
                    .ToList();

                foreach (var otherDevice in otherPrimaryDevices)
                {
                    otherDevice.IsPrimary = false;
                }

                device.IsPrimary = true;
            }

            _context.tqqmfadevices.Attach(device);
            _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// No IsActive filter is applied here, so inactive devices can be deleted as well.
        /// </summary>
        public BooleanViewModel RemoveDeviceMySQL(string userId, Guid deviceId)
        {
            var device = _context.tqqmfadevices
                .FirstOrDefault(d => d.Id == deviceId && d.UserId == userId);

            if (device == null) throw new Exception("Device not found");

            if (device.IsPrimary)
            {
                // The successor is chosen from the user's other verified devices, whatever their
                // IsActive state, most recently used first. If none exists, no device is primary
                // afterwards and the user's TwoFactorEnabled stays as it was.
                var otherSecondaryDevice = _context.tqqmfadevices
                    .Where(d => d.UserId == userId && d.IsVerified && d.Id != deviceId)
                    .OrderByDescending(d => d.LastUsedAt)
                    .FirstOrDefault();

                if (otherSecondaryDevice != null)
                {
                    otherSecondaryDevice.IsPrimary = true;
                    _context.tqqmfadevices.Attach(otherSecondaryDevice);
                    _context.Entry(otherSecondaryDevice).State = System.Data.Entity.EntityState.Modified;
                }
            }

            // This deletes the row, unlike DisableMfaMySQL, which only clears IsActive.
            _context.tqqmfadevices.Remove(device);
            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        #endregion

        #region MFA Enable/Disable and Status

        /// <summary>
        /// Turns off the user's two-factor flag and deactivates every active device, pending ones
        /// included. Both changes are saved in one SaveChanges, so neither is written without the
        /// other.
        /// </summary>
        public BooleanViewModel DisableMfaMySQL(string userId)
        {
            var user = _context.tqqaspnetusers.Find(userId);
            if (user == null) throw new Exception("User not found");

            user.TwoFactorEnabled = false;
            _context.tqqaspnetusers.Attach(user);
            _context.Entry(user).State = System.Data.Entity.EntityState.Modified;

            var devices = _context.tqqmfadevices.Where(d => d.UserId == userId && d.IsActive).ToList();
            foreach (var device in devices)
            {
                device.IsActive = false;
                _context.tqqmfadevices.Attach(device);
                _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            }

            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// Sets the flag back and reactivates only verified devices. A pending device that
        /// DisableMfaMySQL deactivated stays inactive, so GetPendingDeviceMySQL and
        /// VerifyAuthenticatorMySQL can no longer find it, and a new setup is needed.
        /// </summary>
        public BooleanViewModel EnableMfaMySQL(string userId)
        {
            var user = _context.tqqaspnetusers.Find(userId);
            if (user == null) throw new Exception("User not found");

            user.TwoFactorEnabled = true;
            _context.tqqaspnetusers.Attach(user);
            _context.Entry(user).State = System.Data.Entity.EntityState.Modified;

            var devices = _context.tqqmfadevices.Where(d => d.UserId == userId && !d.IsActive && d.IsVerified).ToList();
            foreach (var device in devices)
            {
                device.IsActive = true;
                _context.tqqmfadevices.Attach(device);
                _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            }

            _context.SaveChanges();

            return new BooleanViewModel(false) { IsSuccess = true };
        }

        /// <summary>
        /// A missing user does not throw here; it only leaves IsMfaEnabled false.
        /// </summary>
        public MfaStatusResponse GetMfaStatusMySQL(string userId)
        {
            bool isMfaEnabled = false;
            bool hasAuthenticator = false;
            bool isAuthenticatorVerified = false;

            var user = _context.tqqaspnetusers.FirstOrDefault(u => u.Id == userId);
            if (user != null)
            {
                isMfaEnabled = user.TwoFactorEnabled;
            }

            // Verified devices sort first, so one verified active TOTP device makes
            // IsAuthenticatorVerified true even if pending ones also exist.
            var authenticatorDevice = _context.tqqmfadevices
                .Where(d => d.UserId == userId && d.DeviceType == "TOTP" && d.IsActive)
                .OrderByDescending(d => d.IsVerified)
                .FirstOrDefault();

            if (authenticatorDevice != null)
            {
                hasAuthenticator = true;
                isAuthenticatorVerified = authenticatorDevice.IsVerified;
            }

            return new MfaStatusResponse
            {
                IsMfaEnabled = isMfaEnabled,
                HasAuthenticatorApp = hasAuthenticator,
                IsAuthenticatorVerified = isAuthenticatorVerified,
                OtpEnabled = MfaConfigurationHelper.OtpEnabled
            };
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Returns a response whose counts come from the two local counters and whose time is the
        /// current UTC time. Any exception is rethrown with a prefixed message and the original
        /// kept as its inner exception.
        /// </summary>
        public CleanupResponse CleanupExpiredRecordsMySQL()
        {
            try
            {
                var deletedSessions = 0;
                var deletedCodes = 0;

                var response = new CleanupResponse
                {
                    DeletedSessions = deletedSessions,
                    DeletedCodes = deletedCodes,
                    TotalDeleted = deletedSessions + deletedCodes,
                    CleanupTime = DateTime.UtcNow
                };

                return response;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error cleaning up expired records: {ex.Message}", ex);
            }
        }

        #endregion
    }
}
