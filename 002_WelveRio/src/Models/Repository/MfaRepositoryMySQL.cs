/*
 * MySQL implementation of MfaRepositoryBase that does no work itself: every override forwards its
 * arguments to the matching ...MySQL method of an IMfaRepositoryMySQLHelper and returns that
 * result unchanged. Any exception from the helper is rethrown as a plain Exception. Its message is
 * an operation prefix plus the inner message, and the original is kept as InnerException. The
 * helper is fixed at construction and shared by all calls on the instance.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.RepositoryHelpers;
using System;
using System.Collections.Generic;
using System.Web;

namespace WelveRio.Models.Repository
{
    public class MfaRepositoryMySQL : MfaRepositoryBase
    {
        /// <summary>
        /// Set once in a constructor and used by every method, so whatever context it wraps lives
        /// as long as this repository.
        /// </summary>
        private readonly IMfaRepositoryMySQLHelper _helper;

        /// <summary>
        /// Marked for Unity, so the container picks this constructor, and the repository builds its
        /// own helper over a new MySQLEQQueryEntities context instead of resolving one.
        /// </summary>
        [Unity.InjectionConstructor]
        public MfaRepositoryMySQL()
        {
            _helper = new MfaRepositoryMySQLHelper(new MySQLEQQueryEntities());
        }
        /// <summary>
        /// Takes a ready helper, such as a stub. A null helper is stored as is and fails, wrapped,
        /// on the first method call.
        /// </summary>
        public MfaRepositoryMySQL(IMfaRepositoryMySQLHelper helper)
        {
            _helper = helper;
        }
        
        /// <summary>
        /// Argument order here is deviceId then userId, the reverse of VerifyAuthenticator and
        /// UpdateDevice; both are passed through in the same order.
        /// </summary>
        public override SetupAuthenticatorResponse GetPendingDevice(Guid deviceId, string userId)
        {
            try
            {
                return _helper.GetPendingDeviceMySQL(deviceId, userId);
            }
            catch (Exception ex)
            {
                // Example: a helper failure with message "timeout" surfaces as "Error getting
                // pending device: timeout". Callers that catch by specific exception type must
                // look at InnerException instead.
                throw new Exception($"Error getting pending device: {ex.Message}", ex);
            }
        }
        public override SetupAuthenticatorResponse SetupAuthenticator(string userId)
        {
            try
            {
                return _helper.SetupAuthenticatorMySQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error setting up authenticator: {ex.Message}", ex);
            }
        }
        public override BooleanViewModel VerifyAuthenticator(string userId, string verificationCode, Guid deviceId)
        {
            try
            {
                return _helper.VerifyAuthenticatorMySQL(userId, verificationCode, deviceId);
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
                return _helper.GetDevicesMySQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting devices: {ex.Message}", ex);
            }
        }
        public override BooleanViewModel UpdateDevice(string userId, Guid deviceId, UpdateDeviceRequest request)
        {
            try
            {
                return _helper.UpdateDeviceMySQL(userId, deviceId, request);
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
                return _helper.RemoveDeviceMySQL(userId, deviceId);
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
                return _helper.DisableMfaMySQL(userId);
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
                return _helper.EnableMfaMySQL(userId);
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
                return _helper.GetMfaStatusMySQL(userId);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error getting MFA status: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// Takes no user, so its scope is whatever the helper's cleanup covers rather than one
        /// account.
        /// </summary>
        public override CleanupResponse CleanupExpiredRecords()
        {
            try
            {
                return _helper.CleanupExpiredRecordsMySQL();
            }
            catch (Exception ex)
            {
                throw new Exception($"Error cleaning up expired records: {ex.Message}", ex);
            }
        }
    }
}
