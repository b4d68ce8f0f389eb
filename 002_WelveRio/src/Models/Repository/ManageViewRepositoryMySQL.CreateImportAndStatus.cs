/*
 * Three private MySQL operations for a shared view-management repository: importing a view script,
 * checking that paired column data types are compatible, and changing a stored view's status. Each
 * one opens its own context from _mySQLEQQDbContext and rejects a user who is missing or has
 * lockout enabled. Each then calls EnsureDatabaseAssignment and requires the target database row
 * to be active before doing anything else. The import parses the uploaded script and runs its
 * statements through _executor. It then records the view with the AllSaved status. That status is
 * one of the states UpdateViewStatusMySQL refuses to move a view out of.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        #region create view
        /// <summary>
        /// Failures are reported by throwing exceptions with user-facing messages. On success, the
        /// returned model carries the new row's SQLViewId.
        /// </summary>
        private CreateImportedViewViewModel CreateImportedViewMySQL(ImportViewBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                tqqaspnetuser taspuser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (taspuser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                tqqdatabase updatedDBObj = context.tqqdatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive == true).FirstOrDefault();
                if (updatedDBObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                CreateImportedViewViewModel viewModel = new CreateImportedViewViewModel();
                //import from buffer
                string scriptContent = string.Empty;
                // With no uploaded data the script stays empty, and the parser below is still run
                // on that empty text.
                if (model.Data != null)
                {
                    scriptContent = Utility.ReadTextFromBinary(model.Data);
                }

                WelveRio.Helpers.MySQLParserHelper parserHelper = new WelveRio.Helpers.MySQLParserHelper(scriptContent);
                parserHelper.ParseFromScript();
                // Only the first parser error surfaces, because the loop throws on its first
                // iteration.
                if (parserHelper.result.ErrorMsgs != null && parserHelper.result.ErrorMsgs.Count > 0)
                {
                    foreach (string errorMsg in parserHelper.result.ErrorMsgs)
                    {
                        throw new Exception(errorMsg);
                    }
                }

                if (parserHelper.result.TechnicalImportedViewName.Length > 64)
                {
                    throw new Exception($"Technical name of this view exceeds limit length {64}. Please shorten your view name.");
                }

                // The name must be unique across every stored view, whatever its catalog, so the
                // same technical name cannot be reused for another database.
                IQueryable<WelveRio.Models.ModelContexts.MySQLContext.tqqsqlview> checkviews = context.tqqsqlviews.Where(a => a.SQLName.Equals(parserHelper.result.TechnicalImportedViewName));

                if (checkviews.Count() > 0)
                {
                    throw new Exception("This technical name already exists on either database or view management table.");
                }

                // The same id matched an active row above, so this branch is expected to run. If
                // it did not, nothing would be executed or saved and SQLViewId would keep its
                // default.
                tqqdatabase databaseAssigned = context.tqqdatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                if (databaseAssigned != null)
                {
                    // Every database name that GetDatabaseNames finds in the script must match the
                    // assigned database, case-insensitively, before any statement is executed. A
                    // single foreign reference aborts the import.
                    List<string> lstDatabaseLocationCheck = GetDatabaseNames(scriptContent);
                    foreach (string databaseItem in lstDatabaseLocationCheck)
                    {
                        if (!databaseItem.Trim().ToLower().Equals(databaseAssigned.Database.ToLower()))
                        {
                            throw new Exception($"Create view failed! You cannot create view outside of {databaseAssigned.Database} database.");
                        }
                    }

                    Regex regRemoveDelimiter = new Regex(@"^\s*\b;\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    // The script is split into separate statements and each non-blank piece is
                    // executed on its own. A failing statement throws here, before the tracking
                    // row is added, so earlier statements may already have run.
                    String[] arraySqlInstructions = regRemoveDelimiter.Split(scriptContent);
                    foreach (string instruction in arraySqlInstructions)
                    {
                        if (instruction.Length > 0 && !string.IsNullOrEmpty(instruction.Trim()))
                        {
                            _executor.ExecuteNonQuery(instruction);
                        }
                    }


                    tqqsqlview newObj = new WelveRio.Models.ModelContexts.MySQLContext.tqqsqlview();

                    //view name
                    newObj.SQLName = parserHelper.result.TechnicalImportedViewName;
                    //descr
                    Regex rgxRemoveViewPrefix = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                    // The prefix pattern has no anchor and covers all eight case variants, so any
                    // occurrence is removed, not just a leading one.
                    newObj.ViewName = rgxRemoveViewPrefix.Replace(newObj.SQLName, "");
                    // For example, SQLName "vQQ_sales_order_shop" with database "shop" becomes
                    // "_sales_order_shop" after prefix removal and "_sales_order" after suffix
                    // removal. Replacing underscores and trimming then gives "sales order", and
                    // title-casing gives "Sales Order".
                    Regex rgxRemoveDBSuffix = new Regex("_" + Regex.Escape(databaseAssigned.Database) + "$", RegexOptions.IgnoreCase);
                    newObj.ViewName = rgxRemoveDBSuffix.Replace(newObj.ViewName, "");
                    newObj.ViewName = newObj.ViewName.Replace("_", " ").Trim();
                    // en-US with user overrides disabled keeps title-casing the same on every
                    // server culture.
                    TextInfo tInfo = new CultureInfo("en-US", false).TextInfo;
                    newObj.ViewName = tInfo.ToTitleCase(newObj.ViewName);

                    newObj.ViewContent = scriptContent;
                    newObj.SQLCatalog = databaseAssigned.Database;
                    newObj.SQLSchema = databaseAssigned.Schema;
                    newObj.SourceServerName = databaseAssigned.ServerInstance;
                    newObj.SQLTip = model.ViewTip;
                    newObj.SQLComment = model.ViewDescr;
                    // Both timestamps use local server time.
                    newObj.DateCreated = System.DateTime.Now;
                    newObj.DateLastChanged = System.DateTime.Now;
                    newObj.IsCreatedView = false;
                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    // If no status row has the AllSaved description, StatusId keeps its default
                    // value.
                    tqqstatu updateStt = context.tqqstatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (updateStt != null)
                    {
                        newObj.StatusId = updateStt.StatusId;
                    }
                    tqqaspnetuser taspusercreateby = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                    if (taspusercreateby != null)
                    {
                        newObj.CreatedBy = taspusercreateby.UserName;
                        newObj.ChangedBy = taspusercreateby.UserName;
                    }
                    context.tqqsqlviews.Add(newObj);
                    context.SaveChanges();

                    viewModel.SQLViewId = newObj.SQLViewId;
                }



                return viewModel;

            }
        }
        #endregion

        #region define clause column

        /// <summary>
        /// Items are checked in order and the first incompatible pair stops the scan, with its
        /// index reported in FailedItemIndex. An empty item list returns IsSuccess true.
        /// </summary>
        private DefineClauseDataTypeColumnViewModel CheckDefineClauseDataTypeMySQL(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                tqqaspnetuser taspuser = context.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (taspuser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tqqdatabase updatedDBObj = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (updatedDBObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                DefineClauseDataTypeColumnViewModel viewModel = new DefineClauseDataTypeColumnViewModel();
                viewModel.IsSuccess = true;
                for (int i = 0; i < model.Items.Count; i++)
                {
                    bool isPassed = false;
                    // everything equal is passed
                    if (model.Items[i].LeftDataType.Equals(model.Items[i].RightDataType))
                    {
                        continue;
                    }
                    // datetimeoffset != datetime2
                    if (!model.Items[i].LeftDataType.Equals("datetimeoffset") &&
                        !model.Items[i].RightDataType.Equals("datetimeoffset"))
                    {
                        // all date equal all date
                        if (model.Items[i].LeftDataType.Contains("date") &&
                           model.Items[i].RightDataType.Contains("date"))
                        {
                            isPassed = true;
                        }
                    }

                    // all char equal all char
                    if (model.Items[i].LeftDataType.Contains("char") &&
                        model.Items[i].RightDataType.Contains("char"))
                    {
                        isPassed = true;
                    }

                    if (!isPassed)
                    {
                        viewModel.IsSuccess = false;
                        viewModel.FailedItemIndex = i;
                        break;
                    }


                }
                return viewModel;

            }
        }
        #endregion

        #region UpdateViewStatus
        /// <summary>
        /// Returns IsSuccess false without saving when the current status blocks changes. Throws
        /// when the view, the database or the license check fails. Otherwise saves the change and
        /// reports whether any row was written.
        /// </summary>
        private BooleanViewModel UpdateViewStatusMySQL(UpdateViewStatusBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                tqqaspnetuser taspuser = context.tqqaspnetusers.Where(s => s.Id.Equals(userId) && s.LockoutEnabled == false).FirstOrDefault();
                if (taspuser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                tqqdatabase updatedDBObj = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (updatedDBObj == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view must belong to the catalog of the selected database; an id from another
                // database is treated as not found.
                IQueryable<tqqsqlview> lstUpdatedViews = context.tqqsqlviews.Where(s => s.SQLViewId == model.SQLViewId && s.SQLCatalog == updatedDBObj.Database);

                if (lstUpdatedViews == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }


                WelveRio.Models.ModelContexts.MySQLContext.tqqsqlview updatedObj = lstUpdatedViews.FirstOrDefault();
                if (updatedObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                BooleanViewModel viewModel = new BooleanViewModel(false);

                //Check LOCKED
                tqqstatu currentStt = context.tqqstatus.Where(a => a.StatusId == updatedObj.StatusId).FirstOrDefault();
                tqqstatu newStt = context.tqqstatus.Where(a => a.StatusId == model.NewStatusId).FirstOrDefault();
                // If either status id has no matching row, the status is left unchanged, but the
                // audit fields below are still updated and saved.
                if (currentStt != null && newStt != null)
                {
                    string sttInProcess = Utility.GetEnumDescription(Constants.Status.InProcess);
                    string sttAllSaved = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    string sttVoid = Utility.GetEnumDescription(Constants.Status.Void);
                    List<string> lstBlockingStt = new List<string>()
                    {
                        sttInProcess,
                        sttAllSaved,
                        sttVoid,
                    };
                    // The check is a substring test: the current description blocks the change if
                    // it contains any of the three descriptions, so freshly imported AllSaved
                    // views cannot be moved here.
                    if (lstBlockingStt.Any(currentStt.StatusDescription.Contains))
                    {
                        viewModel.IsSuccess = false;
                        return viewModel;
                    }
                    else
                    {
                        //chi xet check so luong view active cho Status active
                        if (newStt.StatusDescription.Equals(Utility.GetEnumDescription(Constants.Status.Active)))
                        {
                            //viet them code de check so luong trong databse co vuot qua con so trong license key hay ko
                            bool isExceedViewsCheck = _licenseHelperWrapper.IsExceedActiveView(updatedDBObj.Database);
                            if (isExceedViewsCheck)
                            {
                                throw new Exception("Number of active views is exceeded license limitation.");
                            }
                        }

                        updatedObj.StatusId = newStt.StatusId;
                    }
                }



                updatedObj.ChangedBy = taspuser.UserName;
                updatedObj.DateLastChanged = System.DateTime.Now;
                // The entity was loaded by this same context, so Attach keeps the tracked
                // instance. Marking it Modified makes SaveChanges write all columns, not only the
                // changed ones.
                context.tqqsqlviews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;
                viewModel.IsSuccess = (context.SaveChanges() > 0);


                return viewModel;
            }
        }
        #endregion
    }
}
