using System;
using Microsoft.AspNet.Identity.EntityFramework;

namespace WelveRio.Models
{
    /// <summary>
    /// What a UserManager&lt;IdentityUser&gt; is built from for a data management type: the Identity
    /// context its IdentityUserStore reads and writes, and the function that completes each user the
    /// store hands out (none: IdentityUser carries no collections here). "postgresql" and "linq2db"
    /// (the SQL Server and MySQL side) both go through ApplicationDbContext, which follows
    /// ConnectionSQLModel.DBSystem; any other type gives (null, null).
    /// </summary>
    public static class IdentityHelper
    {
        public static Tuple<ApplicationDbContext, Action<IdentityUser>> GetUserManager(string dataManagementType)
        {
            switch (dataManagementType)
            {
                case "postgresql":
                case "linq2db":
                    return Tuple.Create<ApplicationDbContext, Action<IdentityUser>>(ApplicationDbContext.Create(), null);
                default:
                    return Tuple.Create<ApplicationDbContext, Action<IdentityUser>>(null, null);
            }
        }
    }
}
