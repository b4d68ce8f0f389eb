/*
 * Carries one application setting update. SettingKey is required by validation, while SettingValue
 * may be null or empty.
 */
using static WelveRio.Helpers.Constants;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    public class UpdateAppSettingBindingModel
    {
        [Required]
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
    }
    #endregion
}
