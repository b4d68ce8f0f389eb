/*
 * Reads one permission by Id, or lists those that match a QueryModel, as the acting user.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface IPermissionRepository
    {
        GetPermissionViewModel GetPermission(int Id, string userId);
        GetPermissionsViewModel GetPermissions(QueryModel model, string userId);
    }
}
