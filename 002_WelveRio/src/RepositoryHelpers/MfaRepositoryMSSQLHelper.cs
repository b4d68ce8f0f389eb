/*
 * Stores and manages users' multi-factor devices in SQL Server through an Entity Framework
 * context. A TOTP device is created active but unverified and shown to the user as a QR code and
 * manual key. It becomes verified once a code checks out against its stored secret. Verifying a
 * user's first verified device also makes it primary and sets the user's TwoFactorEnabled flag,
 * while update and removal move the primary mark between devices. Disable and enable switch the
 * user flag and the devices' IsActive flags together without deleting rows, and failures surface
 * as plain exceptions carrying a message.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.RepositoryHelpers
{
    public class MfaRepositoryMSSQLHelper : IMfaRepositoryMSSQLHelper
    {
        /// <summary>
        /// Every method works on this one injected context, and each writing method stages its
        /// changes and commits them with a single SaveChanges call, so a throw before that call
        /// writes nothing.
        /// </summary>
        private readonly SQLServerEQQueryEntities _context;

        public MfaRepositoryMSSQLHelper(SQLServerEQQueryEntities context)
        {
            _context = context;
        }

        /// <summary>
        /// Rebuilds the enrolment data for a device that was set up but not yet verified, using its
        /// stored secret, so the same QR code and key can be shown again. An inactive or already
        /// verified device counts as not found. The response carries no DeviceId, since the caller
        /// already supplies it.
        /// </summary>
        public SetupAuthenticatorResponse GetPendingDeviceMSSQL(Guid deviceId, string userId)
        {
            var user = _context.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId);
            if (user == null)
                throw new Exception("User not found");

            var device = _context.tQQMfaDevices.FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive && !d.IsVerified);

            if (device == null)
                throw new Exception("Pending device not found");

            // The account label falls back from Email to UserName, and the same expression fills
            // AccountName below, so the label shown in the app matches the response.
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
        /// Each call inserts a new pending device with a fresh secret and Guid. Earlier pending
        /// devices for the user stay active and unverified, and the user row is not touched until
        /// verification.
        /// </summary>
        public SetupAuthenticatorResponse SetupAuthenticatorMSSQL(string userId)
        {
            var user = _context.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId);
            if (user == null)
                throw new Exception("User not found");

            var secretKey = OTPGenerator.GenerateSecretKey();
            var deviceId = Guid.NewGuid();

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
            // Saved before the QR data is built, so a failed insert throws and no enrolment data
            // is returned for a device that was never stored.
            _context.SaveChanges();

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
        /// Only an active, unverified device of this user can be verified, so a second call for the
        /// same device fails with Device not found.
        /// </summary>
        public BooleanViewModel VerifyAuthenticatorMSSQL(string userId, string code, Guid deviceId)
        {
            var device = _context.tQQMfaDevices.FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive && !d.IsVerified);

            if (device == null)
                throw new Exception("Device not found");

            // A wrong code throws before any field is changed, so the device stays pending and the
            // user can retry.
            if (!OTPGenerator.ValidateOTP(device.SecretKey, code, 2, null))
                throw new Exception("Invalid verification code");

            device.IsVerified = true;
            device.LastUsedAt = DateTime.UtcNow;

            // Looks for any other verified device of the user, active or not, and excludes this
            // one by Id because its own IsVerified change is not saved yet. Example: a user's
            // first device verifies, none is found, so it becomes primary and TwoFactorEnabled
            // turns true. A second device then verifies, finds the first, and stays non-primary
            // while the user row is left as is.
            var existingPrimary = _context.tQQMfaDevices.Any(d => d.UserId == userId && d.IsVerified && d.Id != deviceId);
            if (!existingPrimary)
            {
                device.IsPrimary = true;
                var user = _context.tQQAspNetUsers.Find(userId);
                if (user != null)
                {
                    user.TwoFactorEnabled = true;
                    _context.tQQAspNetUsers.Attach(user);
                    _context.Entry(user).State = System.Data.Entity.EntityState.Modified;
                }
            }

            // Marking the whole entity as Modified makes SaveChanges write all its columns rather
            // than only the changed ones.
            _context.tQQMfaDevices.Attach(device);
            _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            _context.SaveChanges();

            return new BooleanViewModel(false)
            {
                IsSuccess = true
            };
        }

        /// <summary>
        /// Lists the user's active devices, pending ones included. Descending order on booleans
        /// puts true first: the primary device, then other verified ones, then pending ones, each
        /// group newest first. The projection runs inside the query, so the secret key is never
        /// copied into the view model.
        /// </summary>
        public List<MfaDeviceViewModel> GetDevicesMSSQL(string userId)
        {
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

        public BooleanViewModel UpdateDeviceMSSQL(string userId, Guid deviceId, UpdateDeviceRequest request)
        {
            var device = _context.tQQMfaDevices.FirstOrDefault(d => d.Id == deviceId && d.UserId == userId && d.IsActive);

            if (device == null)
                throw new Exception("Device not found");

            // A null or empty name keeps the stored one.
            if (!string.IsNullOrEmpty(request.DeviceName))
                device.DeviceName = request.DeviceName;

            // A null or false IsPrimary leaves every primary mark as it is; only true moves it.
            // The other devices are loaded as tracked entities of the context, so their cleared
            // IsPrimary is written by the same SaveChanges as this device.
            if (request.IsPrimary.HasValue && request.IsPrimary.Value)
            {
                var otherDevices = _context.tQQMfaDevices
                    .Where(d => d.UserId == userId && d.IsActive && d.Id != deviceId && d.IsVerified)
                    .ToList();

                foreach (var otherDevice in otherDevices)
                {
                    otherDevice.IsPrimary = false;
                }

                device.IsPrimary = true;
            }

            _context.tQQMfaDevices.Attach(device);
            _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            _context.SaveChanges();

            return new BooleanViewModel(false)
            {
                IsSuccess = true
            };
        }

        /// <summary>
        /// Deletes the row outright, whether the device is active or not, unlike DisableMfaMSSQL,
        /// which only clears IsActive.
        /// </summary>
        public BooleanViewModel RemoveDeviceMSSQL(string userId, Guid deviceId)
        {
            var device = _context.tQQMfaDevices.FirstOrDefault(d => d.Id == deviceId && d.UserId == userId);

            if (device == null)
                throw new Exception("Device not found");

            // When the removed device was primary, the user's verified device with the latest
            // LastUsedAt takes over. If there is none, the user is left with no primary device.
            // TwoFactorEnabled is not changed here, even when the last device goes.
            if (device.IsPrimary)
            {
                var newPrimary = _context.tQQMfaDevices
                    .Where(d => d.UserId == userId && d.IsVerified && d.Id != deviceId)
                    .OrderByDescending(d => d.LastUsedAt)
                    .FirstOrDefault();

                if (newPrimary != null)
                {
                    newPrimary.IsPrimary = true;
                    _context.tQQMfaDevices.Attach(newPrimary);
                    _context.Entry(newPrimary).State = System.Data.Entity.EntityState.Modified;
                }
            }

            _context.tQQMfaDevices.Remove(device);
            _context.SaveChanges();

            return new BooleanViewModel(false)
            {
                IsSuccess = true
            };
        }

        /// <summary>
        /// Turns the user flag off and deactivates every active device, verified or pending. Rows,
        /// IsVerified and IsPrimary are kept, so EnableMfaMSSQL can bring the verified devices
        /// back.
        /// </summary>
        public BooleanViewModel DisableMfaMSSQL(string userId)
        {
            var user = _context.tQQAspNetUsers.Find(userId);
            if (user == null)
                throw new Exception("User not found");

            user.TwoFactorEnabled = false;
            _context.tQQAspNetUsers.Attach(user);
            _context.Entry(user).State = System.Data.Entity.EntityState.Modified;

            var devices = _context.tQQMfaDevices
                .Where(d => d.UserId == userId && d.IsActive)
                .ToList();

            foreach (var device in devices)
            {
                device.IsActive = false;
                _context.tQQMfaDevices.Attach(device);
                _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            }

            _context.SaveChanges();

            return new BooleanViewModel(false)
            {
                IsSuccess = true
            };
        }

        /// <summary>
        /// Turns the user flag on and reactivates only inactive devices that are verified, so
        /// pending devices deactivated earlier stay inactive. The flag is set even when no device
        /// is reactivated.
        /// </summary>
        public BooleanViewModel EnableMfaMSSQL(string userId)
        {
            var user = _context.tQQAspNetUsers.Find(userId);
            if (user == null)
                throw new Exception("User not found");

            user.TwoFactorEnabled = true;
            _context.tQQAspNetUsers.Attach(user);
            _context.Entry(user).State = System.Data.Entity.EntityState.Modified;

            var inactiveDevices = _context.tQQMfaDevices
                .Where(d => d.UserId == userId && !d.IsActive && d.IsVerified)
                .ToList();

            foreach (var device in inactiveDevices)
            {
                device.IsActive = true;
                _context.tQQMfaDevices.Attach(device);
                _context.Entry(device).State = System.Data.Entity.EntityState.Modified;
            }

            _context.SaveChanges();

            return new BooleanViewModel(false)
            {
                IsSuccess = true
            };
        }

        /// <summary>
        /// A missing user gives IsMfaEnabled false instead of an exception. The device lookup runs
        /// on its own, so it can still report an authenticator.
        /// </summary>
        public MfaStatusResponse GetMfaStatusMSSQL(string userId)
        {
            var isMfaEnabled = false;
            var hasAuthenticatorApp = false;
            var isAuthenticatorVerified = false;

            var user = _context.tQQAspNetUsers.FirstOrDefault(u => u.Id == userId);
            if (user != null)
            {
                isMfaEnabled = user.TwoFactorEnabled;
            }

            // With several active TOTP devices, a verified one sets IsAuthenticatorVerified.
            var authenticatorDevice = _context.tQQMfaDevices.Where(d => d.UserId == userId && d.DeviceType == "TOTP" && d.IsActive).OrderByDescending(d => d.IsVerified).FirstOrDefault();

            if (authenticatorDevice != null)
            {
                hasAuthenticatorApp = true;
                isAuthenticatorVerified = authenticatorDevice.IsVerified;
            }

            // OtpEnabled is read from MfaConfigurationHelper rather than from this user's rows, so
            // it is the same for every user.
            return new MfaStatusResponse
            {
                IsMfaEnabled = isMfaEnabled,
                HasAuthenticatorApp = hasAuthenticatorApp,
                IsAuthenticatorVerified = isAuthenticatorVerified,
                OtpEnabled = MfaConfigurationHelper.OtpEnabled
            };
        }

        public CleanupResponse CleanupExpiredRecordsMSSQL()
        {
            try
            {
                var deletedSessions = 0;
                var deletedCodes = 0;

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
                throw new Exception($"Error cleaning up expired records: {ex.Message}", ex);
            }
        }
    }
}
