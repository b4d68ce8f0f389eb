using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Helpers
{
    /// <summary>
    /// The menu captions as customised for the product, kept in the app settings (tQQAppSettings)
    /// of the category "MenuCaption": the key is the menu name, the value its caption.
    /// </summary>
    public class CustomizeMenuCaptionService
    {
        public const string MenuCaptionCategory = "MenuCaption";

        private static readonly CustomizeMenuCaptionService instance = new CustomizeMenuCaptionService();

        private CustomizeMenuCaptionService()
        {
        }

        public static CustomizeMenuCaptionService GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The captions as stored now (read on each call).
        /// </summary>
        public List<PELRIMEXMenuCaptionInfo> GetMenuCaptionInfosFromDB()
        {
            return AppSettingsHelper.GetAllSettings()
                .Where(s => s.Category == MenuCaptionCategory)
                .Select(s => new PELRIMEXMenuCaptionInfo { MenuName = s.SettingKey, Caption = s.SettingValue })
                .ToList();
        }
    }
}
