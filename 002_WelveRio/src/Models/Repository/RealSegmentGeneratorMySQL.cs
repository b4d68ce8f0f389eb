using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// The segment generator handed to the MySQL query repository; the repository keeps it and
    /// calls none of its members in this version.
    /// </summary>
    public class RealSegmentGeneratorMySQL : ISegmentGeneratorMySQL
    {
    }
}
