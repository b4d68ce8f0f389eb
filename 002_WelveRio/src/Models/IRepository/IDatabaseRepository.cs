/*
 * Declares the management of registered databases: create, update, delete, listing with a
 * QueryModel and reads by id, plus server instances, available schemas and permission upkeep. Most
 * calls take the acting userId; GetDatabaseForAnonymous, GetServerInstances and
 * GetAvailableDatabases do not.
 */
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;

namespace WelveRio.Models.IRepository
{
    public interface IDatabaseRepository
    {
        CreateDatabaseViewModel CreateDatabase(CreateDatabaseBindingModel model, string userId);
        BooleanViewModel DeleteDatabase(DeleteDatabaseBindingModel model, string userId);
        GetDatabaseViewModel GetDatabaseForAnonymous(int Id);
        GetDatabasesViewModel GetDatabases(QueryModel model, string userId);
        GetServerInstancesViewModel GetServerInstances();
        GetDatabaseViewModel GetSettingDatabase(int Id, string userId);
        BooleanViewModel UpdateDatabase(UpdateDatabaseBindingModel model, string userId);
        List<AvailableDatabaseSchema> GetAvailableDatabases(GetAvailableDatabasesBindingModel model);
        MaintainDbPermissionsViewModel MaintainDbPermissions(MaintainDbPermissionsBindingModel model, string userId);
    }
}
