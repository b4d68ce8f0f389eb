/*
 * Holds request and response models that link a user to a database. Requests pair an integer
 * DatabaseId with a string UserId, and responses return only the UserDatabaseId of the link.
 */
using System.Web;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    public class UserDatabaseBindingModels
    {

    }
    public class GetUserDatabaseBindingModel
    {
        public int DatabaseId { get; set; }
        public string UserId { get; set; }
    }
    public class CreateUserDatabaseBindingModel
    {
        public int DatabaseId { get; set; }
        public string UserId { get; set; }
    }
    #endregion
    #region View Model
    public class UserDatabaseViewModels
    {

    }
    public class GetUserDatabaseViewModel
    {
        public int UserDatabaseId { get; set; }
    }

    public class CreateUserDatabaseViewModel
    {
        public int UserDatabaseId { get; set; }
    }

    #endregion
}
