namespace WelveRio.Models.Repository
{
    /// <summary>
    /// The SQL Server join types are read by JoinTypeRepository, which serves SQL Server (and
    /// MySQL) by the configured DBSystem; this is its name in the per-database registrations.
    /// </summary>
    public class JoinTypeRepositoryMSSQL : JoinTypeRepository
    {
    }
}
