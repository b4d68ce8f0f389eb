/*
 * Entity for one row of dbo.tQQUserNotificationSetting. It holds the owning user, two notification
 * GUIDs kept as text, flags that switch checks and notification triggers on or off, the expiration
 * day list as one text value, the concurrent threshold, and the time of the last login
 * notification.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// E-mail notification settings of a user, made when the user is created.
    /// </summary>
    [Table("tQQUserNotificationSetting", Schema = "dbo")]
    public class tQQUserNotificationSetting
    {
        /// <summary>
        /// The key is a Guid rather than an integer, so the store does not generate it by
        /// convention and the code creating the row must set it.
        /// </summary>
        [Key]
        public Guid GUID { get; set; }

        public string UserId { get; set; }

        public string EmailNotificationGUID { get; set; }

        public string EmailNotificationUniqueGUID { get; set; }

        public bool CheckExpiration { get; set; }

        public bool CheckConcurrent { get; set; }

        public string ExpirationDaysFromList { get; set; }

        public int ConcurrentNotLessThanValue { get; set; }

        public bool TriggerNotificationLastExpired { get; set; }

        public bool TriggerNotificationMaintenanceExpired { get; set; }

        public bool TriggerNotificationChangePassword { get; set; }

        public bool TriggerNotificationNewUser { get; set; }

        public bool TriggerNotificationMaxNotificationReached { get; set; }

        public bool TriggerNotificationPersonalDBExceedMax { get; set; }

        public DateTime LastLoginNotification { get; set; }

        public bool ReadOnly { get; set; }

        public bool AddedToEmailCampaign { get; set; }

        public bool CheckOverrideCheckIfSent { get; set; }
    }
}
