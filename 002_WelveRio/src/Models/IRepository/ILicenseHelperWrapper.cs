namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Instance face of the static LicenseHelper checks.
    /// </summary>
    public interface ILicenseHelperWrapper
    {
        string GetClientIPAddress();
        bool IsAllowingEpilogue();
        bool IsExceedActiveQuery(string database);
        bool IsExceedActiveView(string database);
        bool IsExceedDatabase();
    }
}
