/*
 * Holds one row of feature switches and display settings per role; each field except the key and
 * Disabled has a field of the same name and type in tQQUserDetail.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Per-role defaults copied into a user's detail row when the user gets the role.
    /// </summary>
    [Table("tQQRoleTemplate", Schema = "dbo")]
    public class tQQRoleTemplate
    {
        /// <summary>
        /// A string key, so EF generates no value for it; it must be set before the row is added.
        /// </summary>
        [Key]
        public string RoleId { get; set; }

        public bool ProjectNumberEnabled { get; set; }

        public bool ProjectNameEnabled { get; set; }

        public bool JobNumberEnabled { get; set; }

        public bool UserGroupEnabled { get; set; }

        public bool SalesNumberEnabled { get; set; }

        public bool CanHidePassword { get; set; }

        public bool WeeklyReportSettingEnabled { get; set; }

        public bool GeneralReportSettingEnabled { get; set; }

        public bool AccessByDatabase { get; set; }

        /// <summary>
        /// Nullable here but a plain bool in tQQUserDetail, so a null must become true or false
        /// before it can be stored there.
        /// </summary>
        public bool? Disabled { get; set; }

        public string DisabledReason { get; set; }

        public string ListCaptionRightItem { get; set; }
    }
}
