/*
 * Application-info response with its Mfa and Mcp setting groups, the Mfa challenge response, small
 * success and message results, and an Rss type that XmlSerializer maps to an rss root with a
 * channel child.
 */
using WelveRio.Helpers;
using System;
using System.Xml.Serialization;

namespace WelveRio.Models.DataControllerModels
{
    public class GetAppInfoViewModel
    {
        public string AppVersion { get; set; }

        public DateTime BuiltDate { get; set; }

        public LicenseStatus LoadLicenseStatus { get; set; }

        public string SystemServerType { get; set; }

        /// <summary>
        /// Mfa and Mcp stay null unless set, so reading Mfa.OtpEnabled on an unfilled model throws
        /// NullReferenceException.
        /// </summary>
        public MfaSettings Mfa { get; set; }

        public McpSettings Mcp { get; set; }
    }

    public class McpSettings
    {
        public bool IsEnabled { get; set; }
    }

    public class MfaSettings
    {
        public bool OtpEnabled { get; set; }

        public int OtpExpirationSeconds { get; set; }

        public bool RememberDeviceEnabled { get; set; }

        public int RememberDeviceDays { get; set; }

        public int OtpMaxAttempts { get; set; }
    }

    public class MfaRequiredViewModel
    {
        public bool MfaRequired { get; set; }

        public string UserEmail { get; set; }

        public bool RememberDeviceAllowed { get; set; }

        public bool AllowEmailOtp { get; set; }

        public bool AllowTotp { get; set; }

        public string SessionToken { get; set; }
    }

    public class BooleanViewModel
    {
        /// <summary>
        /// With the optional argument, new BooleanViewModel() gives IsSuccess false and new
        /// BooleanViewModel(true) gives true.
        /// </summary>
        public BooleanViewModel(bool isSuccess = false)
        {
            this.IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; set; }
    }

    public class ResendInvitationViewModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    #region RSS
    /// <summary>
    /// XmlRoot and XmlElement make XmlSerializer read and write rss with a channel element inside.
    /// Element names match case-sensitively, so a document whose root is RSS fails to deserialize.
    /// </summary>
    [XmlRoot("rss")]
    public class Rss
    {
        [XmlElement("channel")]
        public RssChannel Channel { get; set; }

    }
    #endregion
}
