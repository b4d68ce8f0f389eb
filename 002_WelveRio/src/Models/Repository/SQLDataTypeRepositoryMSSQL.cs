namespace WelveRio.Models.Repository
{
    /// <summary>
    /// SQLDataTypeRepository reads the SQL Server and MySQL data types by the configured DBSystem;
    /// this is its name in the per-database registrations.
    /// </summary>
    public class SQLDataTypeRepositoryMSSQL : SQLDataTypeRepository
    {
    }
}
