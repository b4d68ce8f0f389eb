using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Web;

namespace WelveRio.Models.Repository
{
	/// <summary>
	/// Abstract base class for MFA operations that provides common functionality
	/// for MFA implementations with different database providers.
	/// Subclasses implement database-specific operations
	/// while this base class provides shared TOTP and QR code helpers.
	/// </summary>
	public abstract class MfaRepositoryBase : IMfaRepository
	{
		#region Abstract Methods

		/// <summary>
		/// Gets a pending device by device ID and user ID (database-specific implementation)
		/// </summary>
		/// <param name="deviceId">The device ID</param>
		/// <param name="userId">The user ID</param>
		/// <returns>Setup authenticator response with device details</returns>
		public abstract SetupAuthenticatorResponse GetPendingDevice(Guid deviceId, string userId);

		/// <summary>
		/// Sets up MFA authenticator for a user (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <returns>Setup authenticator response with device details</returns>
		public abstract SetupAuthenticatorResponse SetupAuthenticator(string userId);

		/// <summary>
		/// Verifies TOTP authenticator code (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <param name="verificationCode">The TOTP verification code</param>
		/// <param name="deviceId">The device ID to verify</param>
		/// <returns>Boolean response indicating verification success</returns>
		public abstract BooleanViewModel VerifyAuthenticator(string userId, string verificationCode, Guid deviceId);

		/// <summary>
		/// Gets all devices for a user (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <returns>List of MFA device view models</returns>
		public abstract List<MfaDeviceViewModel> GetDevices(string userId);

		/// <summary>
		/// Updates device information (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <param name="deviceId">The device ID</param>
		/// <param name="request">The update device request</param>
		/// <returns>Boolean response indicating success</returns>
		public abstract BooleanViewModel UpdateDevice(string userId, Guid deviceId, UpdateDeviceRequest request);

		/// <summary>
		/// Removes a device (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <param name="deviceId">The device ID</param>
		/// <returns>Boolean response indicating success</returns>
		public abstract BooleanViewModel RemoveDevice(string userId, Guid deviceId);

		/// <summary>
		/// Disables MFA for a user (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <returns>Boolean response indicating success</returns>
		public abstract BooleanViewModel DisableMfa(string userId);

		/// <summary>
		/// Enables MFA for a user (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <returns>Boolean response indicating success</returns>
		public abstract BooleanViewModel EnableMfa(string userId);

		/// <summary>
		/// Gets MFA status for a user (database-specific implementation)
		/// </summary>
		/// <param name="userId">The user ID</param>
		/// <returns>MFA status response</returns>
		public abstract MfaStatusResponse GetMfaStatus(string userId);

		/// <summary>
		/// Cleans up expired setup records (database-specific implementation)
		/// </summary>
		/// <returns>Cleanup response with count of cleaned up records</returns>
		public abstract CleanupResponse CleanupExpiredRecords();

		#endregion

		#region Protected Methods

		/// <summary>
		/// Verifies TOTP code (shared implementation)
		/// </summary>
		/// <param name="secretKey">The secret key</param>
		/// <param name="code">The TOTP code to verify</param>
		/// <returns>True if code is valid, false otherwise</returns>
		protected bool VerifyTotpCode(string secretKey, string code)
		{
			try
			{
				// A null or empty secret or code counts as a failed check rather than an error.
				if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(code))
					return false;

				// The value 2 is passed as the validation window to the generator, and null as its
				// last argument.
				bool result = OTPGenerator.ValidateOTP(secretKey, code, 2, null);
				
				return result;
			}
			catch (Exception ex)
			{
				// Any exception from validation is treated as a wrong code, so callers never see
				// the cause and only get false.
				return false;
			}
		}

		/// <summary>
		/// Generates TOTP URI for authenticator apps (shared implementation)
		/// </summary>
		/// <param name="secretKey">The secret key</param>
		/// <param name="email">The user's email address</param>
		/// <param name="userName">The user's username</param>
		/// <returns>TOTP URI string or null if failed</returns>
		protected string GenerateTotpUri(string secretKey, string email, string userName)
		{
			try
			{
				// The email labels the account in the authenticator app, with the username used
				// only when the email is null; an empty email is still used.
				return QRCodeHelper.GenerateTotpUri(secretKey, email ?? userName, "PELRIMEX");
			}
			catch (Exception ex)
			{
				// Returns null instead of throwing, so callers must check for null before building
				// the QR code.
				return null;
			}
		}

		/// <summary>
		/// Generates QR code data URI for the TOTP URI
		/// </summary>
		/// <param name="totpUri">The TOTP URI</param>
		/// <returns>QR code data URI or null if failed</returns>
		protected string GenerateQRCodeDataUri(string totpUri)
		{
			try
			{
				// The value 10 is passed to the QR helper as its second argument; a failure
				// returns null, like the URI step.
				return QRCodeHelper.GenerateQRCodeDataUri(totpUri, 10);
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		/// <summary>
		/// Formats secret key for manual entry
		/// </summary>
		/// <param name="secretKey">The secret key to format</param>
		/// <returns>Formatted secret key string, or the original key if formatting fails</returns>
		protected string FormatSecretKeyForManualEntry(string secretKey)
		{
			try
			{
				return QRCodeHelper.FormatSecretKeyForManualEntry(secretKey);
			}
			catch (Exception ex)
			{
				// On failure the unformatted key is returned, so the user can still type it in by
				// hand.
				return secretKey;
			}
		}

		/// <summary>
		/// Generates secret key for TOTP authentication
		/// </summary>
		/// <returns>Secret key string</returns>
		protected string GenerateSecretKey()
		{
			// Unlike the other helpers this one is not wrapped, so a failure here reaches the
			// caller.
			return OTPGenerator.GenerateSecretKey();
		}

		#endregion
	}
}
