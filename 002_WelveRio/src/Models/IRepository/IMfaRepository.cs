/*
 * Declares authenticator MFA for a user: setting up a device and reading it while it is pending,
 * verifying it with a code, listing, updating and removing devices, turning MFA on or off, and
 * reading its status. CleanupExpiredRecords is the only call that takes no user.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;

namespace WelveRio.Models.IRepository
{
    public interface IMfaRepository
    {
        SetupAuthenticatorResponse GetPendingDevice(Guid deviceId, string userId);
        SetupAuthenticatorResponse SetupAuthenticator(string userId);
        BooleanViewModel VerifyAuthenticator(string userId, string verificationCode, Guid deviceId);
        List<MfaDeviceViewModel> GetDevices(string userId);
        BooleanViewModel UpdateDevice(string userId, Guid deviceId, UpdateDeviceRequest request);
        BooleanViewModel RemoveDevice(string userId, Guid deviceId);
        BooleanViewModel DisableMfa(string userId);
        BooleanViewModel EnableMfa(string userId);
        MfaStatusResponse GetMfaStatus(string userId);
        CleanupResponse CleanupExpiredRecords();
    }
}
