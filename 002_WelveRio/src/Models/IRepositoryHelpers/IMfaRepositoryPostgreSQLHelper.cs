/*
 * Mirrors each of the ten IMfaRepository calls with a PostgreSQL suffix on its name and the same
 * argument and result types. The only difference is that the verification code parameter is named
 * code instead of verificationCode, so the calls map one to one.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;

namespace WelveRio.Models.IRepositoryHelpers
{
    public interface IMfaRepositoryPostgreSQLHelper
    {
        SetupAuthenticatorResponse GetPendingDevicePostgreSQL(Guid deviceId, string userId);
        SetupAuthenticatorResponse SetupAuthenticatorPostgreSQL(string userId);
        BooleanViewModel VerifyAuthenticatorPostgreSQL(string userId, string code, Guid deviceId);
        List<MfaDeviceViewModel> GetDevicesPostgreSQL(string userId);
        BooleanViewModel UpdateDevicePostgreSQL(string userId, Guid deviceId, UpdateDeviceRequest request);
        BooleanViewModel RemoveDevicePostgreSQL(string userId, Guid deviceId);
        BooleanViewModel DisableMfaPostgreSQL(string userId);
        BooleanViewModel EnableMfaPostgreSQL(string userId);
        MfaStatusResponse GetMfaStatusPostgreSQL(string userId);
        CleanupResponse CleanupExpiredRecordsPostgreSQL();
    }
}
