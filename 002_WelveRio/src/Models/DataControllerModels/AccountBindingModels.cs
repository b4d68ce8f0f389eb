/*
 * Request models for account actions: adding an external login by access token, removing a login
 * by provider name and key, and a forgot-password request carrying one email address. Data
 * annotations mark every field required and check the email format.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveRio.Models.DataControllerModels
{
    // Models used as parameters to AccountController actions.

    public class AddExternalLoginBindingModel
    {
        [Required]
        [Display(Name = "External access token")]
        public string ExternalAccessToken { get; set; }
    }

    public class RemoveLoginBindingModel
    {
        [Required]
        [Display(Name = "Login provider")]
        public string LoginProvider { get; set; }

        [Required]
        [Display(Name = "Provider key")]
        public string ProviderKey { get; set; }
    }

    public class ForgotPasswordBindingModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; }
    }

}
