/*
 * Leaves GetJoinTypes abstract, so each subclass builds the join-type view model from a
 * QueryModel.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    public abstract class JoinTypeRepositoryBase : IJoinTypeRepository
    {
        public abstract GetJoinTypesViewModel GetJoinTypes(QueryModel model);
    }
}
