/*
 * Returns the join types that match the criteria in a QueryModel.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface IJoinTypeRepository
    {
        GetJoinTypesViewModel GetJoinTypes(QueryModel model);
    }
}
