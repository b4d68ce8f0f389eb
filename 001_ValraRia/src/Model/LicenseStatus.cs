/*
 * Four license states, numbered from 0 in declaration order, so Installed is 0.
 */
namespace ValraRia.Model
{
    public enum LicenseStatus
    {
        Installed,
        Expired,
        NotFound,
        Permanent
    }
}
