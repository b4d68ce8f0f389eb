/*
 * Generates a saved query, activates one, and reads the detail of one query by id; every call
 * takes the acting userId.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface IManageQueryRepository
    {
        GenerateCreatedQueryViewModel GenerateQuery(GenerateCreatedQueryBindingModel model, string userId);
        BooleanViewModel ActivateQuery(UpdateQueryStatusBindingModel model, string userId);
        GetCreatedQueryDetailViewModel GetDetailCreatedQuery(int id, CommonPELRIMEXRequestModel model, string userId);
    }
}
