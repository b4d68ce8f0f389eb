namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Writes unhandled exceptions to tQQErrorLog through the MSSQL error repository.
    /// </summary>
    public class ErrorLoggerMSSQL : ErrorLoggerBase
    {
        public ErrorLoggerMSSQL(ErrorRepositoryMSSQL errorRepository) : base(errorRepository)
        {
        }
    }
}
