namespace WelveRio.Models.Repository
{
    /// <summary>
    /// PermissionRepository serves SQL Server and MySQL by the configured DBSystem; this is its
    /// name in the per-database registrations (PostgreSQL has PermissionRepositoryPostgreSQL).
    /// </summary>
    public class PermissionRepositoryMySQL : PermissionRepository
    {
    }
}
