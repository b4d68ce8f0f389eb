/*
 * PostgreSQL counterpart of MfaRepositoryMySQL: each MfaRepositoryBase override passes its
 * arguments straight to the matching ...PostgreSQL method of an IMfaRepositoryPostgreSQLHelper and
 * returns its result. Failures come back as a new plain Exception whose message joins an operation
 * prefix with the original message, keeping the original as InnerException. Because of this, the
 * exception type no longer identifies the cause. The two classes differ only in helper type and
 * context.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.RepositoryHelpers;
using System;
using System.Collections.Generic;
using System.Web;

namespace WelveRio.Models.Repository
{
    public class MfaRepositoryPostgreSQL : MfaRepositoryBase
    {
        /// <summary>
        /// The only state: chosen at construction and used by every call, so one helper, and the
        /// context inside it, serves the instance's whole life.
        /// </summary>
        private readonly IMfaRepositoryPostgreSQLHelper _helper;

        /// <summary>
        /// Unity uses this constructor, which creates the helper around a fresh
        /// PostgreSQLEQQueryEntities; the other constructor is for supplying a helper directly.
        /// </summary>
        [Unity.InjectionConstructor]
        public MfaRepositoryPostgreSQL()
        {
            _helper = new MfaRepositoryPostgreSQLHelper(new PostgreSQLEQQueryEntities());
        }
        public MfaRepositoryPostgreSQL(IMfaRepositoryPostgreSQLHelper helper)
        {
            _helper = helper;
        }

        /// <summary>
        /// deviceId comes before userId here, while VerifyAuthenticator, UpdateDevice and
        /// RemoveDevice take userId first; keep the order when calling.
        /// </summary>
        public override SetupAuthenticatorResponse GetPendingDevice(Guid deviceId, string userId)
        {
            try
            {
                return _helper.GetPendingDevicePostgreSQL(deviceId, userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting pending device: {ex.Message}", ex);
            }
        }

        public override SetupAuthenticatorResponse SetupAuthenticator(string userId)
        {
            try
            {
                return _helper.SetupAuthenticatorPostgreSQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error setting up authenticator: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// The code and device are handed to the helper unchecked, so an empty or malformed code
        /// reaches the helper as given.
        /// </summary>
        public override BooleanViewModel VerifyAuthenticator(string userId, string verificationCode, Guid deviceId)
        {
            try
            {
                return _helper.VerifyAuthenticatorPostgreSQL(userId, verificationCode, deviceId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error verifying authenticator: {ex.Message}", ex);
            }
        }
        public override List<MfaDeviceViewModel> GetDevices(string userId)
        {
            try
            {
                return _helper.GetDevicesPostgreSQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting devices: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// request is forwarded untouched, null included.
        /// </summary>
        public override BooleanViewModel UpdateDevice(string userId, Guid deviceId, UpdateDeviceRequest request)
        {
            try
            {
                return _helper.UpdateDevicePostgreSQL(userId, deviceId, request);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error updating device: {ex.Message}", ex);
            }
        }
        public override BooleanViewModel RemoveDevice(string userId, Guid deviceId)
        {
            try
            {
                return _helper.RemoveDevicePostgreSQL(userId, deviceId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error removing device: {ex.Message}", ex);
            }
        }
        public override BooleanViewModel DisableMfa(string userId)
        {
            try
            {
                return _helper.DisableMfaPostgreSQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error disabling MFA: {ex.Message}", ex);
            }
        }
        public override BooleanViewModel EnableMfa(string userId)
        {
            try
            {
                return _helper.EnableMfaPostgreSQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error enabling MFA: {ex.Message}", ex);
            }
        }
        public override MfaStatusResponse GetMfaStatus(string userId)
        {
            try
            {
                return _helper.GetMfaStatusPostgreSQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting MFA status: {ex.Message}", ex);
            }
        }
        public override CleanupResponse CleanupExpiredRecords()
        {
            try
            {
                return _helper.CleanupExpiredRecordsPostgreSQL();
            }
            catch (Exception ex)
            {
                // Like every catch here, this wraps rather than rethrows: a connection failure
                // with message "connection refused" becomes "Error cleaning up expired records:
                // connection refused".
                throw new Exception($"Error cleaning up expired records: {ex.Message}", ex);
            }
        }
    }
}
