using static WelveRio.Helpers.Constants;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Translations between roles and role-template permission levels.
    /// </summary>
    public static class TranslateHelper
    {
        /// <summary>
        /// The template level of a role given by its tQQAspNetRole id (1 viewer, 2 contributor,
        /// 3 administrator, 4 super administrator); the query-and-admin role has a custom template.
        /// </summary>
        public static PELRIMEXPermissionLevel GetRolePermission(PELRIMEXRole role)
        {
            if (role == PELRIMEXRole.QUERYANDADMIN)
            {
                return PELRIMEXPermissionLevel.CUSTOM;
            }
            switch ((int)role)
            {
                case 1:
                    return PELRIMEXPermissionLevel.VIEWER;
                case 2:
                    return PELRIMEXPermissionLevel.CONTRIBUTOR;
                case 3:
                    return PELRIMEXPermissionLevel.ADMINISTRATOR;
                case 4:
                    return PELRIMEXPermissionLevel.SUPERADMIN;
                default:
                    return PELRIMEXPermissionLevel.None;
            }
        }
    }
}
