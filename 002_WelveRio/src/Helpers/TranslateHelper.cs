using static WelveRio.Helpers.Constants;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Translations between roles and role-template permission levels.
    /// </summary>
    public static class TranslateHelper
    {
        /// <summary>
        /// The template level of a role given by its tQQAspNetRole id: the seeded role ids are the levels
        /// (3 viewer, 4 contributor, 5 administrator, 6 super administrator); the query-and-admin role has a
        /// custom template.
        /// </summary>
        public static PELRIMEXPermissionLevel GetRolePermission(PELRIMEXRole role)
        {
            if (role == PELRIMEXRole.QUERYANDADMIN)
            {
                return PELRIMEXPermissionLevel.CUSTOM;
            }
            int level = (int)role;
            return level >= (int)PELRIMEXPermissionLevel.VIEWER && level <= (int)PELRIMEXPermissionLevel.SUPERADMIN
                ? (PELRIMEXPermissionLevel)level
                : PELRIMEXPermissionLevel.None;
        }
    }
}
