/*
 * Copies saved SQL view definitions and changes their lifecycle status in a MySQL-backed catalog,
 * as one part of the partial ManageViewRepository. Every method opens its own context and rejects
 * a user that is missing or locked out, or a database that is missing or inactive. It then finds
 * the view by its id within the catalog named by that database. Status names come from enum
 * descriptions and are turned into ids by querying the status table on every call. Cloning inserts
 * a detached copy of the view, while the four status methods change a tracked view, stamp who
 * changed it and when, and report whether any row was written.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.IRepository;
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Security.Cryptography;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {

        #region Clone SQL View
        /// <summary>
        /// Returns the id of the new copy. The source view stays as it was because it is read
        /// without tracking and is never saved back.
        /// </summary>
        private CloneCreatedViewViewModel CloneViewMySQL(CloneCreatedViewBindingModel model, string userId)
        {
            using (var dbContext = new MySQLEQQueryEntities())
            {
                // A user whose LockoutEnabled flag is set is treated the same as a missing user,
                // so that account cannot clone.
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                // Only an active database passes, and its Database name is then used as the
                // catalog filter for the view lookup.
                var database = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                // AsNoTracking plus the four Include calls loads the view with its tables,
                // columns, conditions and join columns as a detached graph. That lets the later
                // Add insert the whole graph as new rows instead of updating the source.
                var view = dbContext.tqqsqlviews.AsNoTracking().Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                                                                .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables")
                                                                .Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database).FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                // The display name is replaced first because the next line builds the technical
                // name from view.ViewName. Swapping the two lines would derive the technical name
                // from the source's old name.
                view.ViewName = GetCloneViewName(view.ViewName, view.SQLName);
                view.SQLName = GetTechnicalName(view.ViewName, view.SQLCatalog);
                // The copy is AllSaved only when it has at least one table, one column and one
                // condition. Otherwise it is InProcess. For example, two tables, five columns and
                // no conditions gives InProcess.
                if (view.tqqsqlviewtables.Count > 0 && view.tqqsqlviewcolumns.Count > 0 && view.tqqsqlviewconditions.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    // If the status row is not found, the copy keeps the StatusId it carried over
                    // from the source.
                    if (status != null)
                    {
                        view.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (status != null)
                    {
                        view.StatusId = status.StatusId;
                    }
                }
                // Add marks the detached view and its loaded children as new, so SaveChanges
                // inserts them. SQLViewId is read only after the save, so the returned value
                // reflects the saved row.
                dbContext.tqqsqlviews.Add(view);
                dbContext.SaveChanges();
                return new CloneCreatedViewViewModel
                {
                    SQLViewId = view.SQLViewId
                };
            }
        }
        #endregion

        #region Update Status View
        /// <summary>
        /// Moves a view to Void when its status id is at or above InProcess's id, so this relies on
        /// the numeric order of status ids. For example, with InProcess as 2, a view at 1 returns
        /// false without saving, while a view at 4 is voided.
        /// </summary>
        private BooleanViewModel VoidViewMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var dbContext = new MySQLEQQueryEntities())
            {
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var database = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var views = dbContext.tqqsqlviews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (views == null || !views.Any())
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                // Unlike the clone source, this view is tracked by the context, so changes made to
                // it are saved directly.
                var view = views.FirstOrDefault();
                // Starts as false so that each early return reports failure without any save.
                var result = new BooleanViewModel(false);
                string sttStrProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var statusInProcess = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStrProcess).FirstOrDefault();
                // When the InProcess row is missing, the status rule is skipped entirely, and only
                // the change stamp below is saved.
                if (statusInProcess != null)
                {
                    if (view.StatusId >= statusInProcess.StatusId)
                    {
                        string sttStr = Utility.GetEnumDescription(Constants.Status.Void);
                        var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (status != null)
                        {
                            view.StatusId = status.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }
                // The stamp is written even if the Void row was not found, so the save can still
                // succeed while the status stays the same.
                view.ChangedBy = user.UserName;
                view.DateLastChanged = DateTime.Now;
                // Forcing the state to Modified makes SaveChanges update the whole row. The result
                // is true when at least one row was written.
                dbContext.tqqsqlviews.Attach(view);
                dbContext.Entry(view).State = EntityState.Modified;
                result.IsSuccess = dbContext.SaveChanges() > 0;
                return result;
            }
        }
        /// <summary>
        /// Allows only the move from Active to Inactive; a view in any other status returns false
        /// and nothing is saved. If the Active row itself is missing, no status check happens and
        /// only the change stamp is saved.
        /// </summary>
        internal BooleanViewModel InactivateViewMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var dbContext = new MySQLEQQueryEntities())
            {
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var database = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var views = dbContext.tqqsqlviews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (views == null || !views.Any())
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                var view = views.FirstOrDefault();
                var result = new BooleanViewModel(false);
                string sttStrAct = Utility.GetEnumDescription(Constants.Status.Active);
                var statusActive = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStrAct).FirstOrDefault();
                if (statusActive != null)
                {
                    if (view.StatusId == statusActive.StatusId)
                    {
                        string sttStr = Utility.GetEnumDescription(Constants.Status.Inactive);
                        var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (status != null)
                        {
                            view.StatusId = status.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }
                view.ChangedBy = user.UserName;
                view.DateLastChanged = DateTime.Now;
                dbContext.tqqsqlviews.Attach(view);
                dbContext.Entry(view).State = EntityState.Modified;
                result.IsSuccess = dbContext.SaveChanges() > 0;
                return result;
            }
        }
        /// <summary>
        /// Activation rules depend on IsCreatedView. When it is true, the view may come from
        /// Generated or Inactive. When it is false or null, it may come from InProcess, AllSaved or
        /// Inactive. For example, a non-created view in Generated returns false.
        /// </summary>
        internal BooleanViewModel ActivateViewMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var dbContext = new MySQLEQQueryEntities())
            {
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var database = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var views = dbContext.tqqsqlviews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (views == null || !views.Any())
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                var view = views.FirstOrDefault();
                var result = new BooleanViewModel(false);
                string sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                var statusGenerated = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStrGen).FirstOrDefault();
                string sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                var statusInactive = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStrInact).FirstOrDefault();
                string sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                var statusAllSaved = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStrAllSaved).FirstOrDefault();
                string sttStrInProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var statusInProcess = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStrInProcess).FirstOrDefault();
                // Only the Generated and Inactive rows guard this block. If either is missing, the
                // whole rule is skipped, the status is left as it was and only the change stamp is
                // saved.
                if (statusGenerated != null && statusInactive != null)
                {
                    if (((view.StatusId == statusGenerated.StatusId || view.StatusId == statusInactive.StatusId)
                        && view.IsCreatedView == true)
                        || (view.IsCreatedView != true
                        && (view.StatusId == statusInProcess.StatusId || view.StatusId == statusAllSaved.StatusId
                        || view.StatusId == statusInactive.StatusId)))
                    {
                        string sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (status != null)
                        {
                            // The license limit is checked only after the view qualifies and the
                            // Active row exists. Exceeding the limit throws before anything is
                            // saved, so the view keeps its old status.
                            bool isExceed = LicenseHelper.IsExceedActiveView(database.Database);
                            if (isExceed)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                            view.StatusId = status.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                }
                view.ChangedBy = user.UserName;
                view.DateLastChanged = DateTime.Now;
                dbContext.tqqsqlviews.Attach(view);
                dbContext.Entry(view).State = EntityState.Modified;
                result.IsSuccess = dbContext.SaveChanges() > 0;
                return result;
            }
        }
        /// <summary>
        /// Recomputes AllSaved or InProcess from the view's related rows and saves it with a change
        /// stamp. No current status is checked first, so a view that is Active, Void or Inactive is
        /// overwritten as well.
        /// </summary>
        internal BooleanViewModel SaveAllViewMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var dbContext = new MySQLEQQueryEntities())
            {
                var user = dbContext.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                var database = dbContext.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }
                var views = dbContext.tqqsqlviews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == database.Database);
                if (views == null || !views.Any())
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }
                var view = views.FirstOrDefault();
                var result = new BooleanViewModel(false);
                // The stamp is set before the status choice, so it is saved whichever status is
                // picked, even when neither status row exists.
                view.DateLastChanged = DateTime.Now;
                view.ChangedBy = user.UserName;
                // Unlike cloning, conditions are not required here: one table and one column are
                // enough for AllSaved. The collections are read from the tracked view without an
                // explicit Include.
                if (view.tqqsqlviewtables.Count > 0 && view.tqqsqlviewcolumns.Count > 0)
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (status != null)
                    {
                        view.StatusId = status.StatusId;
                    }
                }
                else
                {
                    string sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = dbContext.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (status != null)
                    {
                        view.StatusId = status.StatusId;
                    }
                }
                // As in the other status methods, the row is forced to Modified, and success means
                // at least one row was written.
                dbContext.tqqsqlviews.Attach(view);
                dbContext.Entry(view).State = EntityState.Modified;
                result.IsSuccess = dbContext.SaveChanges() > 0;
                return result;
            }
        }
        #endregion


    }

}
