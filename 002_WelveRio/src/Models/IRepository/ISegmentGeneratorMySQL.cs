namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Builds the SQL segments of a saved query for MySQL.
    /// </summary>
    public interface ISegmentGeneratorMySQL
    {
    }
}
