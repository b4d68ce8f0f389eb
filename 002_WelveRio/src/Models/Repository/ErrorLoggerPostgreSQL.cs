namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Writes unhandled exceptions to tQQErrorLog through the PostgreSQL error repository.
    /// </summary>
    public class ErrorLoggerPostgreSQL : ErrorLoggerBase
    {
        public ErrorLoggerPostgreSQL(ErrorRepositoryPostgreSQL errorRepository) : base(errorRepository)
        {
        }
    }
}
