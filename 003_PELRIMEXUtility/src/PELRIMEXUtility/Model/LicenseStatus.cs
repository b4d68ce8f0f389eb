/*
 * Outcome of a license checkout, set by the RepriseWrapper read methods.
 */
namespace PELRIMEXUtility.Model
{
    public enum LicenseStatus
    {
        Installed = 0,
        Expired = 1,
        NotFound = 2,
        Permanent = 3
    }
}
