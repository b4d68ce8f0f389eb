using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// The segment generator handed to the MSSQL query repository; the repository keeps it and
    /// calls none of its members in this version.
    /// </summary>
    public class RealSegmentGeneratorMSSQL : ISegmentGeneratorMSSQL
    {
    }
}
