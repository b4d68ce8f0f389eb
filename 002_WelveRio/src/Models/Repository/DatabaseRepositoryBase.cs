using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Collections.Generic;
using System.Web;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Base class for Managing Databases
    /// </summary>
    public abstract class DatabaseRepositoryBase : IDatabaseRepository
    {
        /// <summary>
        /// To create a database
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public abstract CreateDatabaseViewModel CreateDatabase(CreateDatabaseBindingModel model, string userId);
        /// <summary>
        /// To Delete an existing database
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public abstract BooleanViewModel DeleteDatabase(DeleteDatabaseBindingModel model, string userId);
        /// <summary>
        /// To Get a database for anonymous users
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public abstract GetDatabaseViewModel GetDatabaseForAnonymous(int Id);
        /// <summary>
        /// To Get Databases
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public abstract GetDatabasesViewModel GetDatabases(QueryModel model, string userId);
        /// <summary>
        /// To Get Database Instances
        /// </summary>
        /// <returns></returns>
        public abstract GetServerInstancesViewModel GetServerInstances();
        /// <summary>
        /// To Get Database
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public abstract GetDatabaseViewModel GetSettingDatabase(int Id, string userId);
        /// <summary>
        /// To Update a Database
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public abstract BooleanViewModel UpdateDatabase(UpdateDatabaseBindingModel model, string userId);
        /// <summary>
        /// To Get Avaialable Datbases
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public abstract List<AvailableDatabaseSchema> GetAvailableDatabases(GetAvailableDatabasesBindingModel model);
        /// <summary>
        /// To Maintain Database Permissions
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public abstract MaintainDbPermissionsViewModel MaintainDbPermissions(MaintainDbPermissionsBindingModel model, string userId);
    }
}
