namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Builds the SQL segments of a saved query for PostgreSQL.
    /// </summary>
    public interface ISegmentGeneratorPostgreSQL
    {
    }
}
