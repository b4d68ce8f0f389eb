/*
 * Declares reads of one setting by key, each falling back to a default the caller gives, int and
 * bool variants, a save that reports success as a bool, and two full listings.
 */
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Key/value settings stored in tQQAppSettings.
    /// </summary>
    public interface IAppSettingsRepository
    {
        string GetSetting(string key, string defaultValue = null);
        bool SaveSetting(string key, string value, string category = null, string description = null, string dataType = "string", string modifiedBy = null);
        int? GetSettingAsInt(string key, int? defaultValue = null);
        bool GetSettingAsBool(string key, bool defaultValue = false);
        List<AppSettingItem> GetAllSettings();
        List<AppSettingItem> GetAllSettingsForUI();
    }
}
