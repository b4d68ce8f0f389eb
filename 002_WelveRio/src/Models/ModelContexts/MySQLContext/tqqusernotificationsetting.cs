/*
 * Holds one user's e-mail notification switches and thresholds, plus who-and-when columns for
 * creation, change and deletion kept on the row itself.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// E-mail notification settings of a user, made when the user is created.
    /// </summary>
    [Table("tqqusernotificationsetting")]
    public class tqqusernotificationsetting
    {
        /// <summary>
        /// A string key that EF does not generate, so it must be filled before the row is added.
        /// </summary>
        [Key]
        public string GUID { get; set; }

        public string userid { get; set; }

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

        /// <summary>
        /// Non-nullable, so a row saved without setting it carries DateTime.MinValue.
        /// </summary>
        public DateTime LastLoginNotification { get; set; }

        public bool ReadOnly { get; set; }

        public bool AddedToEmailCampaign { get; set; }

        public bool CheckOverrideCheckIfSent { get; set; }

        public string created_by { get; set; }

        /// <summary>
        /// Nullable, so a row may have no creation time; EF writes null when it is left unset.
        /// </summary>
        public DateTime? created_date { get; set; }

        public string modified_by { get; set; }

        public DateTime? modified_date { get; set; }

        public string deleted_by { get; set; }

        public DateTime? deleted_date { get; set; }

        /// <summary>
        /// Starts as false on a new object, while deleted_by and deleted_date stay null until
        /// something sets them.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
