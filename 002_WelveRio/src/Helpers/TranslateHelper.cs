using static WelveRio.Helpers.Constants;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Translations between role areas and role-template permission levels.
    /// </summary>
    public static class TranslateHelper
    {
        /// <summary>
        /// The template level a role area is granted with: using queries is a viewer's right,
        /// managing queries, views and functions a contributor's, the admin areas an
        /// administrator's; the query-and-admin role has a custom template.
        /// </summary>
        public static PELRIMEXPermissionLevel GetRolePermission(PELRIMEXRole role)
        {
            switch (role)
            {
                case PELRIMEXRole.UseQQ:
                    return PELRIMEXPermissionLevel.VIEWER;
                case PELRIMEXRole.ManageQQ:
                case PELRIMEXRole.ManageView:
                case PELRIMEXRole.ManageFunction:
                    return PELRIMEXPermissionLevel.CONTRIBUTOR;
                case PELRIMEXRole.SettingsAdmin:
                case PELRIMEXRole.SecurityAdmin:
                case PELRIMEXRole.UpdateAppData:
                    return PELRIMEXPermissionLevel.ADMINISTRATOR;
                case PELRIMEXRole.QUERYANDADMIN:
                    return PELRIMEXPermissionLevel.CUSTOM;
                default:
                    return PELRIMEXPermissionLevel.None;
            }
        }
    }
}
