using System.Configuration;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Helper class to read MFA configuration from Web.config/appSettings.
    /// Provides default values if configuration is not found.
    /// </summary>
    public static class MfaConfigurationHelper
    {
        /// <summary>
        /// Cookie name for storing verified device token
        /// </summary>
        public const string VerifiedDeviceCookieName = "PELRIMEXVerifiedDevice";

        /// <summary>
        /// Gets the MFA session timeout in minutes (time to complete MFA process).
        /// Default: 10 minutes
        /// </summary>
        public static int MfaSessionTimeoutMinutes
        {
            get
            {

                var value = ConfigurationManager.AppSettings["Mfa:SessionTimeoutMinutes"];
                // A missing or unparsable value gives the default. A value that parses, even 0 or
                // a negative number, is returned unchecked. The same applies to every int setting
                // below.
                return int.TryParse(value, out int result) ? result : 10;
            }
        }

        /// <summary>
        /// Gets the MFA code expiration time in minutes.
        /// Default: 60 minutes
        /// </summary>
        public static int MfaCodeExpirationMinutes
        {
            get
            {

                var value = ConfigurationManager.AppSettings["Mfa:CodeExpirationMinutes"];
                return int.TryParse(value, out int result) ? result : 60;
            }
        }

        /// <summary>
        /// Gets the maximum number of MFA verification attempts allowed.
        /// Default: 3
        /// </summary>
        public static int MfaMaxAttempts
        {
            get
            {

                var value = ConfigurationManager.AppSettings["Mfa:MaxAttempts"];
                return int.TryParse(value, out int result) ? result : 3;
            }
        }

        /// <summary>
        /// Gets the TOTP window steps for OTP validation (tolerance).
        /// Default: 2
        /// </summary>
        public static int MfaTotpWindowSteps
        {
            get
            {

                var value = ConfigurationManager.AppSettings["Mfa:TotpWindowSteps"];
                return int.TryParse(value, out int result) ? result : 2;
            }
        }

        /// <summary>
        /// Gets the issuer name for QR codes and TOTP URIs.
        /// Default: "PELRIMEX"
        /// </summary>
        public static string MfaIssuer
        {
            get
            {
                // Only a missing key falls back to the default. An empty value is returned as an
                // empty string.
                return ConfigurationManager.AppSettings["Mfa:Issuer"] ?? "PELRIMEX";
            }
        }

        /// <summary>
        /// Gets whether remember device feature is enabled.
        /// Default: true
        /// </summary>
        public static bool MfaRememberDeviceEnabled
        {
            get
            {
                var value = ConfigurationManager.AppSettings["Mfa:RememberDeviceEnabled"];
                // This is the reverse of the other flags. Only a value that parses as false
                // disables it, while missing or unparsable text reads as true.
                return !bool.TryParse(value, out bool result) || result;
            }
        }

        /// <summary>
        /// Gets the number of days to remember a device (cookie expiration).
        /// Default: 365 days (1 year)
        /// </summary>
        public static int MfaRememberDeviceDays
        {
            get
            {
                var value = ConfigurationManager.AppSettings["Mfa:RememberDeviceDays"];
                return int.TryParse(value, out int result) ? result : 365;
            }
        }

        // ============================================
        // OTP Configuration (from database via AppSettingsHelper)
        // ============================================

        /// <summary>
        /// Gets whether OTP (email verification) is enabled for session login.
        /// If enabled, users must verify an OTP sent to their email after entering username/password.
        /// Default: true
        /// </summary>
        public static bool OtpEnabled
        {
            get
            {
                // The OTP values come from the database through AppSettingsHelper on every read,
                // unlike the Mfa values read from Web.config.
                return AppSettingsHelper.GetSettingAsBool(AppSettingKey.Otp_Enabled, true);
            }
        }

        /// <summary>
        /// Gets the OTP code expiration time in seconds.
        /// Default: 7200 seconds (2 hours)
        /// </summary>
        public static int OtpExpirationSeconds
        {
            get
            {
                // The default is passed to the repository and applied again after ?? in case the
                // repository still returns null.
                return AppSettingsHelper.GetSettingAsInt(AppSettingKey.Otp_ExpirationSeconds, 7200) ?? 7200;
            }
        }

        /// <summary>
        /// Gets whether OTP remember device feature is enabled.
        /// Default: true
        /// </summary>
        public static bool OtpRememberDeviceEnabled
        {
            get
            {
                return AppSettingsHelper.GetSettingAsBool(AppSettingKey.Otp_RememberDeviceEnabled, true);
            }
        }

        /// <summary>
        /// Gets the number of days to remember an OTP device (cookie expiration).
        /// Default: 365 days (1 year)
        /// </summary>
        public static int OtpRememberDeviceDays
        {
            get
            {
                return AppSettingsHelper.GetSettingAsInt(AppSettingKey.Otp_RememberDeviceDays, 365) ?? 365;
            }
        }

        /// <summary>
        /// Gets the maximum number of OTP verification attempts allowed.
        /// Default: 5
        /// </summary>
        public static int OtpMaxAttempts
        {
            get
            {
                // The OTP attempt limit defaults to 5, while MfaMaxAttempts defaults to 3. The two
                // are set independently.
                return AppSettingsHelper.GetSettingAsInt(AppSettingKey.Otp_MaxAttempts, 5) ?? 5;
            }
        }

        /// <summary>
        /// Gets the TOTP window steps for OTP validation (tolerance for clock skew).
        /// Default: 2
        /// </summary>
        public static int OtpTotpWindowSteps
        {
            get
            {
                return AppSettingsHelper.GetSettingAsInt(AppSettingKey.Otp_TotpWindowSteps, 2) ?? 2;
            }
        }

        /// <summary>
        /// Gets the TOTP time interval in seconds for generating OTP codes.
        /// Default: 30 seconds (standard TOTP interval)
        /// </summary>
        public static int OtpTotpIntervalSeconds
        {
            get
            {
                // This is the divisor for OTPGenerator's time step and must be positive. A stored
                // 0 makes every code generation and validation throw DivideByZeroException.
                return AppSettingsHelper.GetSettingAsInt(AppSettingKey.Otp_TotpIntervalSeconds, 30) ?? 30;
            }
        }

        // ============================================
        // Helper Methods
        // ============================================

        /// <summary>
        /// Gets RememberDeviceDays based on authentication type.
        /// Uses OTP config when useMfa=false, MFA config when useMfa=true.
        /// </summary>
        public static int GetRememberDeviceDays(bool useMfa)
        {
            // true selects the Web.config value and false selects the database value. Changing one
            // source leaves the other untouched.
            return useMfa ? MfaRememberDeviceDays : OtpRememberDeviceDays;
        }

        /// <summary>
        /// Gets IsRememberDeviceEnabled based on authentication type.
        /// Uses OTP config when useMfa=false, MFA config when useMfa=true.
        /// </summary>
        public static bool IsRememberDeviceEnabled(bool useMfa)
        {
            return useMfa ? MfaRememberDeviceEnabled : OtpRememberDeviceEnabled;
        }
    }
}
