/*
 * Four private operations change the status of one stored SQL view record through a
 * PostgreSQL-backed context: void, inactivate, activate and save-all. Each one opens its own
 * context and requires a user whose LockoutEnabled flag is false. It then calls
 * EnsureDatabaseAssignment, loads the active database and finds the view inside that database's
 * catalog. Status rows are looked up by the description of a Constants.Status value, and their
 * StatusId is compared or assigned. Each method then stamps ChangedBy and DateLastChanged and
 * reports success when SaveChanges writes at least one row; the first three methods instead return
 * IsSuccess false without saving when the current status forbids the change.
 */
namespace WelveRio.Models.Repository
{
    using WelveRio.Helpers;
    using WelveRio.Models.DataControllerModels;
    using WelveRio.Models.ModelContexts.PostgreSQLContext;
    using System;
    using System.Linq;

    /// <summary>
    /// Defines the <see cref="ManageViewRepositoryPostgreSQL" />.
    /// </summary>
    public partial class ManageViewRepositoryPostgreSQL : ManageViewRepositoryBase
    {
        #region " Private Functions "

        /// <summary>
        /// The VoidViewPostgreSQL.
        /// </summary>
        /// <param name="model">The <see cref="UpdateViewStatusBindingModel"/>.</param>
        /// <param name="userId">The <see cref="string"/>.</param>
        /// <returns>The <see cref="BooleanViewModel"/>.</returns>
        private BooleanViewModel VoidViewPostgreSQL(UpdateViewStatusBindingModel model, string userId)
        {
            // A fresh context is created per call and disposed at the end of the using block, so
            // entities loaded here are tracked only by this context.
            using (var db = this._postgreSQLEQQDbContext.Create())
            {
                // The user must exist and must have LockoutEnabled set to false; otherwise the
                // method throws before touching any view data.
                var userInfo = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (userInfo == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // This runs after the user check and before the database and view lookups, so
                // whatever it enforces for this user and DatabaseId takes effect before anything
                // is read or changed.
                this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                // Only an active database is accepted, and its Database name becomes the catalog
                // filter for the view lookup below.
                var database = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view is matched by both id and SQLCatalog, so a valid SQLViewId that belongs
                // to another database's catalog is reported as not found.
                var viewResult = db.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (viewResult == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // FirstOrDefault executes the query, and a missing row throws the same "View is
                // not found." message.
                var viewInfo = viewResult.FirstOrDefault();
                if (viewInfo == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // The result starts as false and becomes true only through the SaveChanges count
                // at the end.
                var activeViews = new BooleanViewModel(isSuccess: false);

                var sttStrProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                // Status ids come from the status table row whose description matches the enum's
                // description text, not from the enum's numeric value.
                var statusProcess = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStrProcess);

                // If no InProcess row exists, the check is skipped entirely and the view is saved
                // with only its audit fields changed.
                if (statusProcess != null)
                {
                    // The transition depends on id ordering: with an InProcess id of 2, a view at
                    // status 3 is voided, while a view at status 1 is refused.
                    if (viewInfo.StatusId >= statusProcess.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Void);
                        var statusResult = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                        // If no Void row exists, the status stays as it was, but the audit fields
                        // are still saved.
                        if (statusResult != null)
                        {
                            viewInfo.StatusId = statusResult.StatusId;
                        }
                    }
                    else
                    {
                        // A refused transition returns here before SaveChanges, so neither the
                        // status nor the audit fields are persisted.
                        activeViews.IsSuccess = false;
                        return activeViews;
                    }
                }

                viewInfo.ChangedBy = userInfo.UserName;
                viewInfo.DateLastChanged = DateTime.Now;

                // The entity is already tracked from the query, and marking it Modified makes
                // SaveChanges write all of its columns, not only the changed ones.
                db.tQQSQLViews.Attach(viewInfo);
                db.Entry(viewInfo).State = System.Data.Entity.EntityState.Modified;
                // SaveChanges returns the number of affected rows, so success means at least one
                // row was written.
                activeViews.IsSuccess = db.SaveChanges() > 0;

                return activeViews;
            }
        }

        /// <summary>
        /// The InactivateViewPostgreSQL.
        /// </summary>
        /// <param name="model">The <see cref="UpdateViewStatusBindingModel"/>.</param>
        /// <param name="userId">The <see cref="string"/>.</param>
        /// <returns>The <see cref="BooleanViewModel"/>.</returns>
        private BooleanViewModel InactivateViewPostgreSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var db = this._postgreSQLEQQDbContext.Create())
            {
                var userInfo = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (userInfo == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var viewResult = db.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (viewResult == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var viewInfo = viewResult.FirstOrDefault();
                if (viewInfo == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var activeViews = new BooleanViewModel(isSuccess: false);

                var sttStrAct = Utility.GetEnumDescription(Constants.Status.Active);
                var statusActive = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStrAct);

                // If no Active row exists, the guard is skipped and only ChangedBy and
                // DateLastChanged are saved.
                if (statusActive != null)
                {
                    // Inactivation is allowed only from exactly the Active status; every other
                    // status, including Inactive, is refused without saving.
                    if (viewInfo.StatusId == statusActive.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Inactive);
                        var statusResult = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                        if (statusResult != null)
                        {
                            viewInfo.StatusId = statusResult.StatusId;
                        }
                    }
                    else
                    {
                        activeViews.IsSuccess = false;
                        return activeViews;
                    }
                }

                viewInfo.ChangedBy = userInfo.UserName;
                viewInfo.DateLastChanged = DateTime.Now;

                db.tQQSQLViews.Attach(viewInfo);
                db.Entry(viewInfo).State = System.Data.Entity.EntityState.Modified;
                activeViews.IsSuccess = db.SaveChanges() > 0;

                return activeViews;
            }
        }

        /// <summary>
        /// The ActivateViewPostgreSQL.
        /// </summary>
        /// <param name="model">The <see cref="UpdateViewStatusBindingModel"/>.</param>
        /// <param name="userId">The <see cref="string"/>.</param>
        /// <returns>The <see cref="BooleanViewModel"/>.</returns>
        private BooleanViewModel ActivateViewPostgreSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var db = this._postgreSQLEQQDbContext.Create())
            {
                var userInfo = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (userInfo == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var viewResult = db.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (viewResult == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var viewInfo = viewResult.FirstOrDefault();
                if (viewInfo == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var activeViews = new BooleanViewModel(isSuccess: false);

                // All four status rows are loaded up front, but only Generated and Inactive are
                // null-checked before they are used below.
                var sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                var statusGen = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStrGen);

                var sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                var statusInact = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStrInact);

                var sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                var statusSaved = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStrAllSaved);

                var sttStrInProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var statusInProcess = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStrInProcess);

                // If either the Generated or the Inactive row is missing, the whole transition
                // block is skipped and only the audit fields are saved.
                if (statusGen != null && statusInact != null)
                {
                    // A view with IsCreatedView true may be activated only from Generated or
                    // Inactive. Any other view may be activated only from InProcess, AllSaved or
                    // Inactive. For example, a created view in AllSaved falls through to the
                    // refusal below.
                    if ((viewInfo.StatusId == statusGen.StatusId || viewInfo.StatusId == statusInact.StatusId) && viewInfo.IsCreatedView == true)
                    {
                    }
                    else if (viewInfo.IsCreatedView != true && (viewInfo.StatusId == statusInProcess.StatusId || viewInfo.StatusId == statusSaved.StatusId || viewInfo.StatusId == statusInact.StatusId))
                    {
                    }
                    else
                    {
                        // The refusal returns before SaveChanges, so nothing is written.
                        activeViews.IsSuccess = false;
                        return activeViews;
                    }


                    // The licence check is reached only when an Active row exists; if it is
                    // missing, the view keeps its status but the audit fields are saved.
                    var sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                    var statusResult = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (statusResult != null)
                    {
                        // The limit is checked per database name before the status is assigned, so
                        // exceeding it throws and leaves the view unchanged.
                        var isLicenseExceed = _licenseHelperWrapper.IsExceedActiveView(database.Database);
                        if (isLicenseExceed == true)
                        {
                            throw new Exception("Number of active views is exceeded license limitation.");
                        }

                        viewInfo.StatusId = statusResult.StatusId;
                    }
                }

                viewInfo.ChangedBy = userInfo.UserName;
                viewInfo.DateLastChanged = DateTime.Now;

                db.tQQSQLViews.Attach(viewInfo);
                db.Entry(viewInfo).State = System.Data.Entity.EntityState.Modified;
                activeViews.IsSuccess = db.SaveChanges() > 0;

                return activeViews;
            }
        }

        /// <summary>
        /// The SaveAllViewPostgreSQL.
        /// </summary>
        /// <param name="model">The <see cref="UpdateViewStatusBindingModel"/>.</param>
        /// <param name="userId">The <see cref="string"/>.</param>
        /// <returns>The <see cref="BooleanViewModel"/>.</returns>
        private BooleanViewModel SaveAllViewPostgreSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var db = this._postgreSQLEQQDbContext.Create())
            {
                var userInfo = db.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (userInfo == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = db.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var viewResult = db.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (viewResult == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var viewInfo = viewResult.FirstOrDefault();
                if (viewInfo == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Unlike the other three methods, this one has no refusal path: it always reaches
                // SaveChanges once the user, database and view are found.
                var savedViews = new BooleanViewModel(isSuccess: false);

                // The audit fields are set before the status branch, so they are saved even when
                // the matching status row is missing.
                viewInfo.DateLastChanged = DateTime.Now;
                viewInfo.ChangedBy = userInfo.UserName;

                // AllSaved requires at least one table and at least one column on the view. For
                // example, two tables and zero columns send the view to InProcess, which can move
                // it back from AllSaved.
                if (viewInfo.tQQSQLViewTables.Count > 0 && viewInfo.tQQSQLViewColumns.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var statusResult = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (statusResult != null)
                    {
                        viewInfo.StatusId = statusResult.StatusId;
                    }
                }
                else
                {
                    // If the InProcess row is missing, the status is left as it was and only the
                    // audit fields change.
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var statusResult = db.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (statusResult != null)
                    {
                        viewInfo.StatusId = statusResult.StatusId;
                    }
                }

                // As in the other methods, the tracked entity is marked Modified so SaveChanges
                // writes every column, and success again means at least one affected row.
                db.tQQSQLViews.Attach(viewInfo);
                db.Entry(viewInfo).State = System.Data.Entity.EntityState.Modified;
                savedViews.IsSuccess = db.SaveChanges() > 0;

                return savedViews;
            }
        }

        #endregion
    }
}
