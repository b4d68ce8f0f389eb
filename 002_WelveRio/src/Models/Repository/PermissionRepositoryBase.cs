/*
 * Leaves both permission reads abstract, one by Id and one paged by a query model, each also given
 * the user id.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    public abstract class PermissionRepositoryBase : IPermissionRepository
    {
        public abstract GetPermissionViewModel GetPermission(int Id, string userId);

        public abstract GetPermissionsViewModel GetPermissions(QueryModel model, string userId);
    }
}
