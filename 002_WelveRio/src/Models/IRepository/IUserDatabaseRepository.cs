/*
 * Creates a user database entry as the acting user and reads one described by a
 * GetUserDatabaseBindingModel.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface IUserDatabaseRepository
    {
        CreateUserDatabaseViewModel CreateUserDatabase(CreateUserDatabaseBindingModel model, string userId);
        GetUserDatabaseViewModel GetUserDatabase(GetUserDatabaseBindingModel model);
    }
}
