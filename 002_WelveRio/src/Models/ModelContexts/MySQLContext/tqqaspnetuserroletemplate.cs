using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Template flags share their key with the role. That gives at most one template per role,
    /// matching the user-role flag columns one for one.
    /// </summary>
    [Table("tqqaspnetuserroletemplates")]
    public class tqqaspnetuserroletemplate
    {

        [Key]
        public string RoleID { get; set; }
        public byte UseQQ { get; set; }
        public byte ManageQQ { get; set; }
        public byte ManageView { get; set; }
        public byte SettingsAdmin { get; set; }
        public byte SecurityAdmin { get; set; }
        public byte UpdateAppData { get; set; }

        public byte ManageFunction { get; set; }

        [ForeignKey("RoleID")]
        public virtual tqqaspnetrole tqqaspnetrole { get; set; }

        /// <summary>
        /// RoleId is another name of the key RoleID. The other members are used by the account
        /// code; the template table has no such columns, so they are not mapped.
        /// </summary>
        [NotMapped]
        public string RoleId { get { return RoleID; } set { RoleID = value; } }

        [NotMapped]
        public string rolename { get; set; }

        [NotMapped]
        public string UserId { get; set; }

        [NotMapped]
        public string Templates { get; set; }

        // The column names in the lower-case spelling some of the account code uses; not columns.
        [NotMapped]
        public string roleid { get { return RoleID; } set { RoleID = value; } }

        [NotMapped]
        public byte use_qq { get { return UseQQ; } set { UseQQ = value; } }

        [NotMapped]
        public byte manage_qq { get { return ManageQQ; } set { ManageQQ = value; } }

        [NotMapped]
        public byte manage_view { get { return ManageView; } set { ManageView = value; } }

        [NotMapped]
        public byte settings_admin { get { return SettingsAdmin; } set { SettingsAdmin = value; } }

        [NotMapped]
        public byte security_admin { get { return SecurityAdmin; } set { SecurityAdmin = value; } }

        [NotMapped]
        public byte update_app_data { get { return UpdateAppData; } set { UpdateAppData = value; } }

        [NotMapped]
        public byte manage_function { get { return ManageFunction; } set { ManageFunction = value; } }
    }
}
