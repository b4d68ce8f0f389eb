/*
 * Mirrors each of the ten IMfaRepository calls with an MSSQL suffix on its name and the same
 * argument and result types. The only difference is that the verification code parameter is named
 * code instead of verificationCode.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;

namespace WelveRio.Models.IRepositoryHelpers
{
    public interface IMfaRepositoryMSSQLHelper
    {
        SetupAuthenticatorResponse GetPendingDeviceMSSQL(Guid deviceId, string userId);
        SetupAuthenticatorResponse SetupAuthenticatorMSSQL(string userId);
        BooleanViewModel VerifyAuthenticatorMSSQL(string userId, string code, Guid deviceId);
        List<MfaDeviceViewModel> GetDevicesMSSQL(string userId);
        BooleanViewModel UpdateDeviceMSSQL(string userId, Guid deviceId, UpdateDeviceRequest request);
        BooleanViewModel RemoveDeviceMSSQL(string userId, Guid deviceId);
        BooleanViewModel DisableMfaMSSQL(string userId);
        BooleanViewModel EnableMfaMSSQL(string userId);
        MfaStatusResponse GetMfaStatusMSSQL(string userId);
        CleanupResponse CleanupExpiredRecordsMSSQL();
    }
}
