/*
 * Changes the lifecycle status of one SQL view record kept in the SQL Server metadata store:
 * deactivating it, activating it, or marking it as fully saved or still in process. Each of the
 * three private methods opens its own context from the factory, requires a user whose
 * LockoutEnabled flag is false, calls the database-assignment check, and loads an active database.
 * It then finds the view by id within that database's catalog and schema. Target status ids are
 * resolved by matching enum descriptions against status rows, and a change is saved with the user
 * name and local time as audit fields.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Data.Entity;
using System.Linq;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Helpers;
using System.Data.SqlClient;
using Npgsql;
using MySql.Data.MySqlClient;
using System.Data;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL: ManageViewRepositoryBase
    {
        /// <summary>
        /// Moves a view from Active to Inactive; a view in any other status returns IsSuccess false
        /// without saving anything.
        /// </summary>
        private BooleanViewModel InactivateViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = _sQLServerPELRIMEXDbContext.Create())
            {
                // The user row supplies the UserName written to ChangedBy, so it is loaded before
                // any other lookup and a locked-out or unknown id stops the method here.
                tQQAspNetUser user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Runs before the database row is read; if it throws, nothing has been modified
                // yet.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view must sit in the same catalog and schema as the chosen database, so a
                // matching SQLViewId registered under another database counts as not found.
                var vSQLView = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database && s.SQLSchema == database.Schema);
                if (vSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                tQQSQLView view = vSQLView.FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                // Starts as false and only becomes true from the SaveChanges row count below.
                var result = new BooleanViewModel(false);

                // Status rows are matched by description text, so the enum descriptions must equal
                // tQQStatus.StatusDescription exactly for any transition to happen.
                var sttStrAct = Utility.GetEnumDescription(Constants.Status.Active);
                var activeStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStrAct).FirstOrDefault();
                // The else below pairs with the inner comparison, so the early false return only
                // happens when the Active row exists and the view is not in it; if the Active row
                // is missing, the check is skipped and only the audit fields change.
                if (activeStatus != null)
                    if (view.StatusId == activeStatus.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Inactive);
                        var inactiveStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        // If no Inactive row exists, the view keeps its Active status id but is
                        // still saved with new audit fields.
                        if (inactiveStatus != null)
                        {
                            view.StatusId = inactiveStatus.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                view.ChangedBy = user.UserName;
                view.DateLastChanged = DateTime.Now;
                // Marking the entity Modified after Attach makes SaveChanges update the row, and
                // IsSuccess is true when at least one row was written.
                context.tQQSQLViews.Attach(view);
                context.Entry(view).State = EntityState.Modified;
                result.IsSuccess = context.SaveChanges() > 0;
                return result;
            }
        }

        /// <summary>
        /// Moves a view to Active. With IsCreatedView true it qualifies from Generated or Inactive;
        /// otherwise from InProcess, AllSaved or Inactive. For example, a view with IsCreatedView
        /// false in AllSaved is activated, while one with IsCreatedView true in AllSaved returns
        /// false unsaved.
        /// </summary>
        private BooleanViewModel ActivateViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = _sQLServerPELRIMEXDbContext.Create())
            {
                tQQAspNetUser user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase d = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (d == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var vSQLView = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == d.Database && s.SQLSchema == d.Schema);
                if (vSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                tQQSQLView view = vSQLView.FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);

                // All four candidate source statuses are read up front because the eligibility
                // test below compares the view against several of them at once.
                var sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                var generatedStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStrGen).FirstOrDefault();
                
                var sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                var inactiveStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStrInact).FirstOrDefault();

                var sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                var allSavedStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStrAllSaved).FirstOrDefault();

                var sttStrInProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var inProcessStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStrInProcess).FirstOrDefault();

                // The gate only requires the Generated and Inactive rows; the else pairs with the
                // inner eligibility test, so when either row is missing the test is skipped and
                // only the audit fields are saved.
                if (generatedStatus != null && inactiveStatus != null)
                    if ((view.StatusId == generatedStatus.StatusId || view.StatusId == inactiveStatus.StatusId) && view.IsCreatedView == true ||
                        (view.IsCreatedView != true && (view.StatusId == inProcessStatus.StatusId || view.StatusId == allSavedStatus.StatusId || view.StatusId == inactiveStatus.StatusId)))
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        var activeStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (activeStatus != null)
                        {
                            // The license limit is checked against the database name, and
                            // exceeding it throws before StatusId changes, so nothing is saved.
                            var isExceedActiveViewLicense = _licenseHelperWrapper.IsExceedActiveView(d.Database);

                            if (isExceedActiveViewLicense)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                            // If no Active row exists, an eligible view keeps its status and is
                            // saved with only the audit fields changed.
                            view.StatusId = activeStatus.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }

                view.ChangedBy = user.UserName;
                view.DateLastChanged = DateTime.Now;
                context.tQQSQLViews.Attach(view);
                context.Entry(view).State = EntityState.Modified;
                result.IsSuccess = context.SaveChanges() > 0;
                return result;
            }
        }

        /// <summary>
        /// Sets the view to AllSaved when it has at least one related table and at least one
        /// related column, otherwise to InProcess, whatever its current status. For example, two
        /// tables and zero columns gives InProcess.
        /// </summary>
        private BooleanViewModel SaveAllViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = _sQLServerPELRIMEXDbContext.Create())
            {
                tQQAspNetUser user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var vSQLView = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database && s.SQLSchema == database.Schema);
                if (vSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                tQQSQLView view = vSQLView.FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);
                // Audit fields are set before the status is chosen, so the view is saved with them
                // even when the target status row cannot be found.
                view.ChangedBy = user.UserName;
                view.DateLastChanged = DateTime.Now;

                // Both collections must be non-empty; a view with columns but no tables also falls
                // to InProcess.
                if (view.tQQSQLViewTables.Count > 0 && view.tQQSQLViewColumns.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var newStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (newStatus != null)
                        view.StatusId = newStatus.StatusId;
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var newStatus = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (newStatus != null)
                        view.StatusId = newStatus.StatusId;
                }
                context.tQQSQLViews.Attach(view);
                context.Entry(view).State = EntityState.Modified;
                result.IsSuccess = context.SaveChanges() > 0;
                return result;
            }
        }
    }
}
