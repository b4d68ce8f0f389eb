using System.Collections.Generic;
using System.Linq;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Entities of the system database in use that the account code reads as plain lists.
    /// </summary>
    public static class ModelEntities
    {
        /// <summary>
        /// The role templates (one per role that has a permission template). The role ids are the
        /// template levels of PELRIMEXPermissionLevel (3 viewer, 4 contributor, 5 administrator,
        /// 6 super administrator), so a template's permission is its role id.
        /// </summary>
        public static List<RoleTemplate> RoleTemplates
        {
            get
            {
                List<string> roleIds;
                switch (ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.MSSQL:
                        using (var db = new SQLServerEQQueryEntities())
                        {
                            roleIds = db.tQQAspNetUserRoleTemplates.Select(t => t.RoleID).ToList();
                        }
                        break;
                    case Constants.DBSystemName.MySQL:
                        using (var db = new MySQLEQQueryEntities())
                        {
                            roleIds = db.tqqaspnetuserroletemplates.Select(t => t.RoleID).ToList();
                        }
                        break;
                    default:
                        using (var db = new PostgreSQLEQQueryEntities())
                        {
                            roleIds = db.tQQAspNetUserRoleTemplates.Select(t => t.RoleID).ToList();
                        }
                        break;
                }
                return roleIds.Select(id => new RoleTemplate { RoleId = id, RolePermission = id }).ToList();
            }
        }

        public class RoleTemplate
        {
            public string RoleId { get; set; }
            public string RolePermission { get; set; }
        }
    }
}
