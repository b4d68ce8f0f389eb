namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Writes unhandled exceptions to tQQErrorLog through the MySQL error repository.
    /// </summary>
    public class ErrorLoggerMySQL : ErrorLoggerBase
    {
        public ErrorLoggerMySQL(ErrorRepositoryMySQL errorRepository) : base(errorRepository)
        {
        }
    }
}
