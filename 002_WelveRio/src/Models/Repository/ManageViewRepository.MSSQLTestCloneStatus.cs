/*
 * Runs, clones and changes the status of saved views held in a SQL Server catalog, as the MSSQL
 * members of the partial ManageViewRepository. Each method opens its own SQLServerEQQueryEntities
 * context and follows the same guard order: the user must exist with LockoutEnabled false, the
 * database row must be active, and then the view is loaded by id, with a plain Exception thrown at
 * the first failed check. Status rows are found by matching the description of a Constants.Status
 * value from Utility.GetEnumDescription against tQQStatus.StatusDescription, so status ids are
 * never hard-coded. The status methods stamp ChangedBy and DateLastChanged and report success by
 * whether SaveChanges wrote anything.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        #region "MSSQL"

        private async Task<ViewResultViewModel> GetTestViewResultMSSQL(TestViewBindingModel model, string userId, CancellationToken cancellationToken, string formatDateTime = null)
        {
            using (var context = new SQLServerEQQueryEntities())
            {
                // A user whose LockoutEnabled flag is set is rejected the same way as a missing
                // one.
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The child collections are included, but only ViewName and SQLName of the loaded
                // view are used below.
                var obj = context.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                                            .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                                            .Where(s => s.SQLViewId == model.Id).FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                using (var cmd = context.Database.Connection.CreateCommand())
                {
                    var result = new ViewResultViewModel();
                    result.ViewName = obj.ViewName;

                    // The raw command runs on the context's own connection, which has to be open
                    // before ExecuteReaderAsync is called.
                    context.Database.Connection.Open();
                    cmd.CommandText = "pQQTestView";
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // A timeout of 0 means ADO.NET waits without limit, so the cancellation token
                    // is the only way to stop a long-running view early.
                    cmd.CommandTimeout = 0;

                    var p = cmd.CreateParameter();
                    p.ParameterName = "@SQLName";
                    p.Value = obj.SQLName;
                    cmd.Parameters.Add(p);

                    // parameters for view
                    foreach (var pa in model.PELRIMEXParameters)
                    {
                        var param = cmd.CreateParameter();
                        // Each name gets an "@" prefix, so a parameter named Region is sent as
                        // @Region, with its value passed as given.
                        param.ParameterName = "@" + pa.ParameterName;
                        param.Value = pa.Value;
                        cmd.Parameters.Add(param);
                    }

                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        // ToList reads the whole first result set before NextResult is called. The
                        // reader is forward-only, so after moving on those rows can no longer be
                        // read.
                        result.Data = ResultHelper.Read(reader, cancellationToken, formatDateTime).ToList();
                        reader.NextResult();
                        // This relies on the procedure returning a second result set that holds
                        // the total count.
                        result.TotalItems = ResultHelper.ReadTotalItems(reader);
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Copies a view definition into a new row and returns the new SQLViewId. Names and status
        /// are reset for the copy, and the included child rows go in with it. SQLViewId is read
        /// after SaveChanges so the caller gets the key of the inserted row.
        /// </summary>
        private CloneCreatedViewViewModel CloneViewMSSQL(CloneCreatedViewBindingModel model, string userId)
        {
            using (var context = new SQLServerEQQueryEntities())
            {
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // AsNoTracking leaves the loaded graph detached. The Add further down then marks
                // the view and every included child as new entities, so they are inserted rather
                // than updating the original.
                var obj = context.tQQSQLViews.AsNoTracking().Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                                                .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                                                .Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                // The display name is changed first because GetTechnicalName builds the new
                // SQLName from the new ViewName.
                obj.ViewName = GetCloneViewName(obj.ViewName, obj.SQLName);

                // Create a new SQLName for the clone
                obj.SQLName = GetTechnicalName(obj.ViewName, obj.SQLCatalog);

                // The copy counts as All Saved only when tables, columns and conditions all have
                // at least one row; join columns are not checked. For example, tables and columns
                // with no conditions give In-Process.
                if (obj.tQQSQLViewTables.Count > 0 && obj.tQQSQLViewColumns.Count > 0 && obj.tQQSQLViewConditions.Count > 0)
                {
                    // Set to All Saved
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    // If the status row cannot be found, the copy keeps the StatusId it carried
                    // over from the source view.
                    if (stt != null)
                    {
                        obj.StatusId = stt.StatusId;
                    }
                }
                else
                {
                    // Set to In-Process
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        obj.StatusId = stt.StatusId;
                    }
                }

                context.tQQSQLViews.Add(obj);

                context.SaveChanges();

                var result = new CloneCreatedViewViewModel();

                result.SQLViewId = obj.SQLViewId;

                return result;
            }
        }

        /// <summary>
        /// Sets a view to Void when its status id is at least the In-Process id, and returns false
        /// without saving otherwise. Status ids are compared numerically, so the order of the ids
        /// in tQQStatus decides which statuses count as later.
        /// </summary>
        private BooleanViewModel VoidViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var context = new SQLServerEQQueryEntities())
            {
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                IQueryable<tQQSQLView> query = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId);

                if (query == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                var obj = query.FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                // The result starts as false and only becomes true from the SaveChanges count at
                // the end.
                var result = new BooleanViewModel(false);

                // Only In-Process or a later status can be updated to Void
                var sttStrProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStrProcess).FirstOrDefault();
                if (stt != null)
                {
                    // If In-Process has id 2, a view at id 1 returns false unchanged, while a view
                    // at id 2 or higher is moved to Void.
                    if (obj.StatusId >= stt.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Void);
                        var newStt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        // When the Void row is missing, the status stays as it is, but the audit
                        // fields below are still written and saved.
                        if (newStt != null)
                        {
                            obj.StatusId = newStt.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }

                // Update to View
                obj.ChangedBy = checkUser.UserName;
                // DateTime.Now stores the server's local time, not UTC.
                obj.DateLastChanged = DateTime.Now;
                // Setting the state to Modified marks every scalar property as changed, so the
                // update writes the whole row rather than only the fields set here.
                context.tQQSQLViews.Attach(obj);
                context.Entry(obj).State = EntityState.Modified;

                // SaveChanges returns the number of entries written, so any value above zero is
                // reported as success.
                result.IsSuccess = context.SaveChanges() > 0 ? true : false;

                return result;
            }
        }

        /// <summary>
        /// Moves a view to Inactive only when its status id equals the Active id exactly; any other
        /// status returns false without saving. The user and database checks and the audit stamping
        /// match the void path.
        /// </summary>
        private BooleanViewModel InactivateViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var context = new SQLServerEQQueryEntities())
            {
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                IQueryable<tQQSQLView> query = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId);

                if (query == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                var obj = query.FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);

                // Only Active can be update to Inactive
                var sttStrAct = Utility.GetEnumDescription(Constants.Status.Active);
                var stt = context.tQQStatus.Where(a => a.StatusDescription == sttStrAct).FirstOrDefault();
                if (stt != null)
                {
                    // For example, a view in Generated or In-Process status is refused here, even
                    // though it may be usable elsewhere.
                    if (obj.StatusId == stt.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Inactive);
                        var newStt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (newStt != null)
                        {
                            // If the Inactive row is missing, the status is left as Active but the
                            // change stamp below is still saved.
                            obj.StatusId = newStt.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }

                // Update to View
                obj.ChangedBy = checkUser.UserName;
                obj.DateLastChanged = DateTime.Now;
                context.tQQSQLViews.Attach(obj);
                context.Entry(obj).State = EntityState.Modified;

                result.IsSuccess = context.SaveChanges() > 0 ? true : false;

                return result;
            }
        }

        /// <summary>
        /// Activates a view, with the allowed starting statuses depending on IsCreatedView, where
        /// null counts as false. Created views may start from Generated or Inactive, and other
        /// views from In-Process, All Saved or Inactive. Before the status changes, the license
        /// check can throw, which leaves nothing saved.
        /// </summary>
        private BooleanViewModel ActivateViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var context = new SQLServerEQQueryEntities())
            {
                var checkUser = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (checkUser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var checkDB = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                IQueryable<tQQSQLView> query = context.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId);

                if (query == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                var obj = query.FirstOrDefault();
                if (obj == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);

                var sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                // All four status rows are looked up up front because the two branches below test
                // different sets of starting statuses.
                var sttGen = context.tQQStatus.Where(a => a.StatusDescription == sttStrGen).FirstOrDefault();
                var sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                var sttInact = context.tQQStatus.Where(a => a.StatusDescription == sttStrInact).FirstOrDefault();
                var sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                var sttAllSaved = context.tQQStatus.Where(a => a.StatusDescription == sttStrAllSaved).FirstOrDefault();
                var sttStrInProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var sttInProcess = context.tQQStatus.Where(a => a.StatusDescription == sttStrInProcess).FirstOrDefault();

                // Generated and Inactive are checked for null here; when either is missing, the
                // whole transition block is skipped and only the audit fields are saved.
                if (sttGen != null && sttInact != null)
                {
                    // Created views: only allow to change from "Generated" or "Inactive" status to activate
                    if ((obj.StatusId == sttGen.StatusId || obj.StatusId == sttInact.StatusId) && (obj.IsCreatedView ?? false))
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        var newSt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (newSt != null)
                        {
                            //Check license limit
                            var isLimitExceed = LicenseHelper.IsExceedActiveView(checkDB.Database);
                            if (isLimitExceed)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                            obj.StatusId = newSt.StatusId;
                        }
                    }
                    // Other views: allow from "In-Process", "All Saved" or "Inactive"
                    else if (!(obj.IsCreatedView ?? false) && (obj.StatusId == sttInProcess.StatusId || obj.StatusId == sttAllSaved.StatusId || obj.StatusId == sttInact.StatusId))
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        var newStt = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (newStt != null)
                        {
                            //Check license limit
                            var isLimitExceed = LicenseHelper.IsExceedActiveView(checkDB.Database);
                            if (isLimitExceed)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                            obj.StatusId = newStt.StatusId;
                        }
                    }
                    else
                    {
                        // Refused transitions return false before any audit stamp is written, so
                        // the row is not touched at all.
                        result.IsSuccess = false;
                        return result;
                    }
                }

                // Update to View
                obj.ChangedBy = checkUser.UserName;
                obj.DateLastChanged = DateTime.Now;
                // The entity is already tracked by this context, so marking it Modified is what
                // causes all of its columns to be written back.
                context.tQQSQLViews.Attach(obj);
                context.Entry(obj).State = EntityState.Modified;

                // If no transition applied because a status row was missing, only ChangedBy and
                // DateLastChanged change, and success still reflects that write.
                result.IsSuccess = context.SaveChanges() > 0 ? true : false;

                return result;
            }
        }

        #endregion "MSSQL"
    }
}
