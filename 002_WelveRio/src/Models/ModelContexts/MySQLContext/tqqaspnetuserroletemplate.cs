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
    }
}
