/*
 * Stores one row per user of display name, feature switches and disable state, keyed by the user's
 * id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Per-user settings taken from the role template when a user is updated.
    /// </summary>
    [Table("tqquserdetail")]
    public class tqquserdetail
    {
        /// <summary>
        /// A string key, so EF generates nothing; it must be set before the row is added.
        /// </summary>
        [Key]
        public string UserId { get; set; }

        /// <summary>
        /// tqqroletemplate has no field matching this one or CommentsEnabled, so a template cannot
        /// supply their values.
        /// </summary>
        public string OwnName { get; set; }

        public bool ProjectNumberEnabled { get; set; }

        public bool ProjectNameEnabled { get; set; }

        public bool JobNumberEnabled { get; set; }

        public bool UserGroupEnabled { get; set; }

        public bool SalesNumberEnabled { get; set; }

        public bool CommentsEnabled { get; set; }

        public bool CanHidePassword { get; set; }

        public bool WeeklyReportSettingEnabled { get; set; }

        public bool GeneralReportSettingEnabled { get; set; }

        public bool AccessByDatabase { get; set; }

        /// <summary>
        /// A plain bool, unlike the nullable Disabled of tqqroletemplate.
        /// </summary>
        public bool Disabled { get; set; }

        public string DisabledReason { get; set; }

        public string ListCaptionRightItem { get; set; }
    }
}
