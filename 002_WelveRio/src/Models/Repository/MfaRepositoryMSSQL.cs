/*
 * Implements every abstract MFA operation of the base class by passing the call straight to a SQL
 * Server helper stored in _helper. Each override wraps any exception from the helper in a new
 * Exception whose message names the operation and keeps the original as its inner exception. The
 * helper comes either from the parameterless constructor, which builds it on a new
 * SQLServerEQQueryEntities context, or from the caller.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.RepositoryHelpers;
using System;
using System.Collections.Generic;
using System.Web;

namespace WelveRio.Models.Repository
{
	/// <summary>
	/// SQL Server implementation of MFA operations, delegating to the SQL Server MFA helper.
	/// </summary>
	public class MfaRepositoryMSSQL : MfaRepositoryBase
	{
		/// <summary>
		/// Set once by whichever constructor runs; every override reads it and nothing reassigns
		/// it.
		/// </summary>
		private readonly IMfaRepositoryMSSQLHelper _helper;
		

		/// <summary>
		/// Unity uses this constructor because of the attribute, so under the container the helper
		/// and its context are created here rather than resolved.
		/// </summary>
		[Unity.InjectionConstructor]
		public MfaRepositoryMSSQL()
		{
			_helper = new MfaRepositoryMSSQLHelper(new SQLServerEQQueryEntities());
		}

		/// <summary>
		/// The helper is not checked for null; a null one surfaces on the first call as the wrapped
		/// Exception.
		/// </summary>
		public MfaRepositoryMSSQL(IMfaRepositoryMSSQLHelper helper)
		{
			_helper = helper;
		}

		public override SetupAuthenticatorResponse GetPendingDevice(Guid deviceId, string userId)
		{
			try
			{
				return _helper.GetPendingDeviceMSSQL(deviceId, userId);
			}
			catch (Exception ex)
			{
				// If the helper throws "Row missing", callers see an Exception with message "Error
				// getting pending device: Row missing" and the original as InnerException.
				throw new Exception($"Error getting pending device: {ex.Message}", ex);
			}
		}


		public override SetupAuthenticatorResponse SetupAuthenticator(string userId)
		{
			try
			{
				return _helper.SetupAuthenticatorMSSQL(userId);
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
				return _helper.VerifyAuthenticatorMSSQL(userId, verificationCode, deviceId);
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
				return _helper.GetDevicesMSSQL(userId);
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
				return _helper.UpdateDeviceMSSQL(userId, deviceId, request);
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
				return _helper.RemoveDeviceMSSQL(userId, deviceId);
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
				return _helper.DisableMfaMSSQL(userId);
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
				return _helper.EnableMfaMSSQL(userId);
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
				return _helper.GetMfaStatusMSSQL(userId);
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
				return _helper.CleanupExpiredRecordsMSSQL();
			}
			catch (Exception ex)
			{
				throw new Exception($"Error cleaning up expired records: {ex.Message}", ex);
			}
		}
	}
}
