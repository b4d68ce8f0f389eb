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
        /// Moves a view from Active to Inactive. A view in any other status gets false and nothing
        /// is saved. A missing or locked-out user, or a missing or inactive database, throws
        /// instead of returning false.
        /// </summary>
        private BooleanViewModel InactivateViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities c = _sQLServerPELRIMEXDbContext.Create())
            {
                tQQAspNetUser u = c.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (u == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Runs after the user lookup, so an unknown or locked-out user is reported before
                // the database assignment is checked.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase d = c.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (d == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var vSQLView = c.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == d.Database && s.SQLSchema == d.Schema);
                if (vSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                tQQSQLView g = vSQLView.FirstOrDefault();
                if (g == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);

                // Status rows are matched by their description text against the enum description,
                // so the status table's descriptions must match the enum descriptions exactly.
                var sttStrAct = Utility.GetEnumDescription(Constants.Status.Active);
                var tQQStatuAcViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStrAct).FirstOrDefault();
                if (tQQStatuAcViewModel != null)
                    if (g.StatusId == tQQStatuAcViewModel.StatusId)
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Inactive);
                        var tQQStatuViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (tQQStatuViewModel != null)
                        {
                            g.StatusId = tQQStatuViewModel.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }
                // These audit fields are written on every path that reaches SaveChanges.
                g.ChangedBy = u.UserName;
                g.DateLastChanged = DateTime.Now;
                c.tQQSQLViews.Attach(g);
                // Marking the whole entity Modified makes Entity Framework write every scalar
                // column, not only the ones changed above.
                c.Entry(g).State = EntityState.Modified;
                // SaveChanges returns the number of rows affected, so success means at least one
                // row was written.
                result.IsSuccess = c.SaveChanges() > 0;
                return result;
            }
        }

        /// <summary>
        /// Moves an eligible view to Active, subject to the licence limit on active views. An
        /// ineligible view gets false and nothing is saved. The licence check throws before any
        /// change is saved.
        /// </summary>
        private BooleanViewModel ActivateViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities c = _sQLServerPELRIMEXDbContext.Create())
            {
                tQQAspNetUser u = c.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (u == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase d = c.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (d == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var vSQLView = c.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == d.Database && s.SQLSchema == d.Schema);
                if (vSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                tQQSQLView g = vSQLView.FirstOrDefault();
                if (g == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);

                var sttStrGen = Utility.GetEnumDescription(Constants.Status.Generated);
                var tQQStatuGeViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStrGen).FirstOrDefault();
                
                var sttStrInact = Utility.GetEnumDescription(Constants.Status.Inactive);
                var tQQStatuInViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStrInact).FirstOrDefault();

                var sttStrAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                var tQQStatuAsViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStrAllSaved).FirstOrDefault();

                var sttStrInProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                var tQQStatuInpViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStrInProcess).FirstOrDefault();

                // Because && binds tighter than ||, created views may be activated from Generated
                // or Inactive. Other views may be activated from InProcess, AllSaved or Inactive.
                if (tQQStatuGeViewModel != null && tQQStatuInViewModel != null)
                    if ((g.StatusId == tQQStatuGeViewModel.StatusId || g.StatusId == tQQStatuInViewModel.StatusId) && g.IsCreatedView == true ||
                        (g.IsCreatedView != true && (g.StatusId == tQQStatuInpViewModel.StatusId || g.StatusId == tQQStatuAsViewModel.StatusId || g.StatusId == tQQStatuInViewModel.StatusId)))
                    {
                        var sttStr = Utility.GetEnumDescription(Constants.Status.Active);
                        var tQQStatuViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (tQQStatuViewModel != null)
                        {
                            // The licence is checked only once the transition is allowed, and
                            // before StatusId is assigned. An exceeded limit therefore throws with
                            // nothing saved.
                            var isExceedActiveViewLicense = _licenseHelperWrapper.IsExceedActiveView(d.Database);

                            if (isExceedActiveViewLicense)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                            g.StatusId = tQQStatuViewModel.StatusId;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        return result;
                    }

                g.ChangedBy = u.UserName;
                g.DateLastChanged = DateTime.Now;
                c.tQQSQLViews.Attach(g);
                c.Entry(g).State = EntityState.Modified;
                result.IsSuccess = c.SaveChanges() > 0;
                return result;
            }
        }

        /// <summary>
        /// Sets the view to AllSaved or InProcess whatever its current status is, including Active.
        /// If the user, assignment, database or view checks pass, the view is always saved.
        /// </summary>
        private BooleanViewModel SaveAllViewMSSQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities c = _sQLServerPELRIMEXDbContext.Create())
            {
                tQQAspNetUser u = c.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (u == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tQQDatabase d = c.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (d == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var vSQLView = c.tQQSQLViews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == d.Database && s.SQLSchema == d.Schema);
                if (vSQLView == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                tQQSQLView g = vSQLView.FirstOrDefault();
                if (g == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var result = new BooleanViewModel(false);
                g.ChangedBy = u.UserName;
                g.DateLastChanged = DateTime.Now;

                // A view counts as fully saved only with at least one table and at least one
                // column. For example, 3 tables and 0 columns still gives InProcess.
                if (g.tQQSQLViewTables.Count > 0 && g.tQQSQLViewColumns.Count > 0)
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var tQQStatuViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (tQQStatuViewModel != null)
                        g.StatusId = tQQStatuViewModel.StatusId;
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var tQQStatuViewModel = c.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (tQQStatuViewModel != null)
                        g.StatusId = tQQStatuViewModel.StatusId;
                }
                c.tQQSQLViews.Attach(g);
                c.Entry(g).State = EntityState.Modified;
                result.IsSuccess = c.SaveChanges() > 0;
                return result;
            }
        }
    }
}
