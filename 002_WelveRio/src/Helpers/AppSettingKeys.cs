/*
 * Maps each app setting enum member to the "Category:Name" string key under which it is stored.
 * AppSettingsHelper calls ToKey before every typed lookup or save. ToKey first looks the member up
 * in a fixed map. If the member is not there, it replaces underscores with colons.
 */
using System;
using System.Collections.Generic;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Strongly-typed keys for app settings. Converted to DB keys ("Category:Name") at runtime.
    /// </summary>
    public enum AppSettingKey
    {
        Control_SourceServerName,
        Control_SourceSchema,
        Control_SourceDatabase,
        Control_InstalledBuildLevel,
        Control_ExpireTime,
        Control_SavedSQLObjectsFolderPath,
        Control_LargeQueryResultThreshhold,
        Control_ParameterListTypeLimit,
        Control_LimitRowExcelPerSheet,
        Otp_Enabled,
        Otp_ExpirationSeconds,
        Otp_TotpIntervalSeconds,
        Otp_TotpWindowSteps,
        Otp_RememberDeviceEnabled,
        Otp_RememberDeviceDays,
        Otp_MaxAttempts,
        BackgroundJob_MaxConcurrent,
        Cert_SigningPassword
    }

    public static class AppSettingKeyExtensions
    {
        /// <summary>
        /// Each of the 18 members has an entry here, and each entry is the member name with its
        /// underscore turned into a colon. So the map and the fallback give the same key for every
        /// defined member. A new member needs an entry only if its key should break that pattern.
        /// </summary>
        private static readonly Dictionary<AppSettingKey, string> KeyMap = new Dictionary<AppSettingKey, string>
        {
            { AppSettingKey.Control_SourceServerName, "Control:SourceServerName" },
            { AppSettingKey.Control_SourceSchema, "Control:SourceSchema" },
            { AppSettingKey.Control_SourceDatabase, "Control:SourceDatabase" },
            { AppSettingKey.Control_InstalledBuildLevel, "Control:InstalledBuildLevel" },
            { AppSettingKey.Control_ExpireTime, "Control:ExpireTime" },
            { AppSettingKey.Control_SavedSQLObjectsFolderPath, "Control:SavedSQLObjectsFolderPath" },
            { AppSettingKey.Control_LargeQueryResultThreshhold, "Control:LargeQueryResultThreshhold" },
            { AppSettingKey.Control_ParameterListTypeLimit, "Control:ParameterListTypeLimit" },
            { AppSettingKey.Control_LimitRowExcelPerSheet, "Control:LimitRowExcelPerSheet" },
            { AppSettingKey.Otp_Enabled, "Otp:Enabled" },
            { AppSettingKey.Otp_ExpirationSeconds, "Otp:ExpirationSeconds" },
            { AppSettingKey.Otp_TotpIntervalSeconds, "Otp:TotpIntervalSeconds" },
            { AppSettingKey.Otp_TotpWindowSteps, "Otp:TotpWindowSteps" },
            { AppSettingKey.Otp_RememberDeviceEnabled, "Otp:RememberDeviceEnabled" },
            { AppSettingKey.Otp_RememberDeviceDays, "Otp:RememberDeviceDays" },
            { AppSettingKey.Otp_MaxAttempts, "Otp:MaxAttempts" },
            { AppSettingKey.BackgroundJob_MaxConcurrent, "BackgroundJob:MaxConcurrent" },
            { AppSettingKey.Cert_SigningPassword, "Cert:SigningPassword" }
        };

        /// <summary>
        /// Example: Otp_MaxAttempts is found in the map and returns "Otp:MaxAttempts".
        /// </summary>
        public static string ToKey(this AppSettingKey key)
        {
            string result;
            // The fallback is reached only for a value outside the defined members, such as a cast
            // integer. (AppSettingKey)99 formats as "99", which has no underscore and so comes
            // back unchanged.
            if (KeyMap.TryGetValue(key, out result))
                return result;
            // Fallback: replace every '_' with ':'
            return key.ToString().Replace('_', ':');
        }
    }
}
