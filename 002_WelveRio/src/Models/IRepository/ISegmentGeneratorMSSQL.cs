namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Builds the SQL segments of a saved query for MSSQL.
    /// </summary>
    public interface ISegmentGeneratorMSSQL
    {
    }
}
