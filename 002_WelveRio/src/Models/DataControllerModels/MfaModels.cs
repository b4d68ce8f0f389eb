/*
 * Holds the request and response shapes for multi-factor sign-in: setting up and verifying an
 * authenticator device, renaming it or making it primary, listing devices, reporting MFA state,
 * and reporting how much a cleanup deleted.
 */
using System;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class VerifyAuthenticatorRequest
    {
        public string Code { get; set; }
        /// <summary>
        /// Nullable, so a code can be sent without naming a device.
        /// </summary>
        public Guid? DeviceId { get; set; }
    }

    public class UpdateDeviceRequest
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// Both fields are nullable, so an update can set one and leave the other null.
        /// </summary>
        public bool? IsPrimary { get; set; }
    }

    public class SetupAuthenticatorResponse
    {
        public Guid DeviceId { get; set; }
        public string SecretKey { get; set; }
        public string ManualEntryKey { get; set; }
        /// <summary>
        /// The otpauth URI as a QR code image, as a data: URI.
        /// </summary>
        public string QrCodeDataUri { get; set; }
        public string AccountName { get; set; }
    }

    public class MfaDeviceViewModel
    {
        public Guid Id { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public bool IsVerified { get; set; }
        public bool IsPrimary { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Nullable, unlike CreatedAt, so a device can be listed with no last-use time.
        /// </summary>
        public DateTime? LastUsedAt { get; set; }
    }

    public class GetDevicesResponse
    {
        public List<MfaDeviceViewModel> Devices { get; set; }
    }

    public class MfaStatusResponse
    {
        public bool IsMfaEnabled { get; set; }
        public bool HasAuthenticatorApp { get; set; }
        public bool IsAuthenticatorVerified { get; set; }
        public bool OtpEnabled { get; set; }
    }

    public class CleanupResponse
    {
        public int DeletedSessions { get; set; }
        public int DeletedCodes { get; set; }
        /// <summary>
        /// Reported as its own field beside the two separate counts.
        /// </summary>
        public int TotalDeleted { get; set; }
        public DateTime CleanupTime { get; set; }
    }
}
