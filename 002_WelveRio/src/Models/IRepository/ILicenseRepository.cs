/*
 * Reads the current license synchronously; import, validate-and-issue, refresh and status are
 * asynchronous and return an ImportLicenseViewModel.
 */
using WelveRio.Models.DataControllerModels;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    public interface ILicenseRepository
    {
        GetLicenseViewModel GetLicense();
        Task<ImportLicenseViewModel> ImportLicense(ImportLicenseBindingModel model);
        Task<ImportLicenseViewModel> ValidateAndIssueLicense(ValidateAndIssueLicenseModel model);
        Task<ImportLicenseViewModel> RefreshLicense();
        Task<ImportLicenseViewModel> GetLicenseStatus();
    }
}
