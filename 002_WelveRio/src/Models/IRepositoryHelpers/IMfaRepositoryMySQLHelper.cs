/*
 * Mirrors each of the ten IMfaRepository calls with a MySQL suffix on its name and the same
 * argument and result types. The only difference is that the verification code parameter is named
 * code instead of verificationCode.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;

namespace WelveRio.Models.IRepositoryHelpers
{
    public interface IMfaRepositoryMySQLHelper
    {
        SetupAuthenticatorResponse GetPendingDeviceMySQL(Guid deviceId, string userId);
        SetupAuthenticatorResponse SetupAuthenticatorMySQL(string userId);
        BooleanViewModel VerifyAuthenticatorMySQL(string userId, string code, Guid deviceId);
        List<MfaDeviceViewModel> GetDevicesMySQL(string userId);
        BooleanViewModel UpdateDeviceMySQL(string userId, Guid deviceId, UpdateDeviceRequest request);
        BooleanViewModel RemoveDeviceMySQL(string userId, Guid deviceId);
        BooleanViewModel DisableMfaMySQL(string userId);
        BooleanViewModel EnableMfaMySQL(string userId);
        MfaStatusResponse GetMfaStatusMySQL(string userId);
        CleanupResponse CleanupExpiredRecordsMySQL();
    }
}
