using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Role templates of the system database in use (SQL Server or MySQL; the PostgreSQL user
    /// actions go through AccountPostgreSQLHelper).
    /// </summary>
    public static class TemplateHelper
    {
        /// <summary>
        /// The saved user-role template with this name, or null. Templates of both kinds
        /// (UserRoleTemplateType) are kept in the user-role template table and share one name
        /// space, so the kind does not narrow the search.
        /// </summary>
        public static object GetTemplateByName(string templateType, string templateName)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                return null;
            }
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    using (var db = new SQLServerEQQueryEntities())
                    {
                        return db.tQQAspNetUserRoleTemplates.AsEnumerable().FirstOrDefault(t => t.RoleName == templateName);
                    }
                case Constants.DBSystemName.MySQL:
                    using (var db = new MySQLEQQueryEntities())
                    {
                        return db.tqqaspnetuserroletemplates.AsEnumerable().FirstOrDefault(t => t.rolename == templateName);
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// The role template (the user-detail switches) of the role, as the entity of the system
        /// database in use (tQQRoleTemplate or tqqroletemplate), or null.
        /// </summary>
        public static dynamic GetRoleTemplateByRoleId(string roleId)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    using (var db = new SQLServerEQQueryEntities())
                    {
                        return db.tQQRoleTemplates.FirstOrDefault(t => t.RoleId == roleId);
                    }
                case Constants.DBSystemName.MySQL:
                    using (var db = new MySQLEQQueryEntities())
                    {
                        return db.tqqroletemplates.FirstOrDefault(t => t.RoleId == roleId);
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// The module rights of a standard template as JSON: every menu item with the template's
        /// level (1 viewer, 2 contributor, 3 administrator, 4 super administrator).
        /// </summary>
        public static string GetEQQueryWebPELRIMEXUserRight(List<PELRIMEXMenuCaptionInfo> menuCaptions, int level)
        {
            var rights = (menuCaptions ?? new List<PELRIMEXMenuCaptionInfo>())
                .Select(m => new { m.MenuName, m.Caption, Right = level })
                .ToList();
            return JsonConvert.SerializeObject(rights);
        }
    }
}
