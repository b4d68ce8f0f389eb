/*
 * Lists the views a query may use, reads the name of a view from an uploaded create script, and
 * replaces an existing view's script and metadata. Each entry point first checks that the user is
 * not locked out, calls the database-assignment check and confirms the database is active. The
 * import and update paths share the same rules: the parsed technical name is at most 128
 * characters, not used by another view, and names no database other than the selected one.
 * Updating also drops the view, runs the script in GO-separated batches, and recreates the old
 * view from its stored script if any batch fails.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Data.Entity;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL : ManageViewRepositoryBase
    {
        #region Private Methods
        /// <summary>
        /// Builds the list of views a query may be based on. It returns every Active view in the
        /// selected database's catalog and schema, plus the view the given query already reads from
        /// when that view is not Active.
        /// </summary>
        private GetViewsToUseViewModel GetViewsToUseMSSQL(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = ctx.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var checkDB = ctx.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                GetViewsToUseViewModel vm = new GetViewsToUseViewModel();

                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                // The Active status is found by its description. If no such row exists, the list
                // is not filled from the catalog query below.
                var sttActive = ctx.tQQStatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                if (sttActive != null)
                {
                    // AsEnumerable ends the database query at this point, so the AutoMapper
                    // mapping runs in memory on the rows already loaded.
                    vm.Data = ctx.tQQSQLViews.Where(a => a.SQLCatalog.Equals(checkDB.Database) && a.SQLSchema.Equals(checkDB.Schema) && a.StatusId == sttActive.StatusId).AsEnumerable().Select(f => AutoMapper.Mapper.Map<ViewToUseViewModel>(f)).ToList();
                    foreach (var item in vm.Data)
                    {
                        // Each listed view triggers its own status query to fill in ViewStatus.
                        item.ViewStatus = ctx.tQQStatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                    }
                }

                // The query's current source view stays selectable even after it leaves the Active
                // state. It is appended here only when it was not already listed as Active.
                var query = ctx.tQQSQLExecs.Where(a => a.SQLExecId == sqlExecId).FirstOrDefault();
                if (query != null)
                {
                    // This lookup matches the technical name in every catalog, not just the
                    // selected database.
                    var view = ctx.tQQSQLViews.Where(a => a.SQLName.Equals(query.FromObjectName)).FirstOrDefault();
                    if (view != null)
                    {
                        if (sttActive == null || view.StatusId != sttActive.StatusId)
                        {
                            var viewVm = AutoMapper.Mapper.Map<ViewToUseViewModel>(view);
                            viewVm.ViewStatus = ctx.tQQStatus.Where(a => a.StatusId == view.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                            vm.Data.Add(viewVm);
                        }
                    }
                }

                return vm;
            }
        }

        /// <summary>
        /// Parses an uploaded view script and returns its technical name along with a display name
        /// derived from it. Nothing is saved.
        /// </summary>
        private ImportedViewInfoViewModel GetImportViewInfoFromUploadFileMSSQL(ImportViewBindingModel model, string userId)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                //validate user exist
                var user = ctx.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Validate user must be a member of database group
                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                //check if db is exist
                var checkDB = ctx.tQQDatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                ImportedViewInfoViewModel vm = new ImportedViewInfoViewModel();

                MSSQLParserHelper parser = new MSSQLParserHelper();

                var txtScript = Utility.ReadTextFromBinary(model.Data);
                var parseResult = parser.ParseImportView(txtScript);

                // Only the first parse error is reported, because the loop throws on its first
                // pass.
                if (parseResult.ParseErrors != null && parseResult.ParseErrors.Count > 0)
                {
                    foreach (var err in parseResult.ParseErrors)
                    {
                        throw new Exception(err.Message);
                    }
                }

                // 128 characters is the SQL Server limit for an identifier.
                if (parseResult.Visitor.TechnicalImportedViewName.Length > 128)
                {
                    throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 128));
                }

                //check for duplication
                IQueryable<tQQSQLView> query;
                // When editing an existing view, its own row is left out, so keeping the same name
                // does not count as a duplicate.
                if (model.SqlViewId > 0)
                {
                    query = ctx.tQQSQLViews.Where(a => a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId);
                }
                else
                {
                    query = ctx.tQQSQLViews.Where(a => a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName));
                }

                if (query.Count() > 0)
                {
                    throw new Exception("This technical name already exists on either database or view management table.");
                }

                //check for create of different db
                var db = ctx.tQQDatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                if (db != null)
                { 
                    // Every database name found in the script must equal the selected database,
                    // ignoring case and surrounding spaces. Any other name rejects the whole
                    // upload.
                    var dbnames = GetDatabaseNames(txtScript);
                    foreach (var name in dbnames)
                    {
                        if (!name.Trim().ToLower().Equals(db.Database.ToLower()))
                        {

                            throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", db.Database));
                        }

                    }                 

                    vm.SQLName = parseResult.Visitor.TechnicalImportedViewName;


                    // The pattern has no anchor, so it removes every occurrence of any case form
                    // of "vqq" in the name, not just a leading one.
                    Regex rgx_prefix = new Regex("vQQ|vqq|vQq|vqQ|VQQ|VqQ|VQq|Vqq");
                    string viewName_without_prefix = rgx_prefix.Replace(vm.SQLName, "");

                    // Removes a trailing underscore plus the database name, ignoring case. Escape
                    // makes any special characters in the name match literally.
                    Regex rgx_dbname = new Regex("_" + Regex.Escape(db.Database) + "$", RegexOptions.IgnoreCase);
                    viewName_without_prefix = rgx_dbname.Replace(viewName_without_prefix, "");

                    viewName_without_prefix = viewName_without_prefix.Replace("_", " ").Trim();

                    // Example with database MyDb: "vQQ_sales_order_MyDb" becomes
                    // "_sales_order_MyDb", then "_sales_order", then "sales order", and finally
                    // the title-cased "Sales Order".
                    TextInfo myTI = new CultureInfo("en-US", false).TextInfo;

                    vm.ViewName = myTI.ToTitleCase(viewName_without_prefix);
                }                         

                return vm;
            }
        }

        /// <summary>
        /// Updates an imported view. With a script, it validates the script, drops and recreates
        /// the database view, then stores the new script and metadata. Without a script, only the
        /// display name, tip, comment, date, status and changer are updated.
        /// </summary>
        private UpdateImportedViewViewModel UpdateImportedViewMSSQL(ImportViewBindingModel model, string userId)
        {
            using (var ctx = _sQLServerPELRIMEXDbContext.Create())
            {
                //validate user exist
                var user = ctx.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Validate user must be a member of database group
                EnsureDatabaseAssignment(userId, model.UsingDatabaseId);

                //check if db is exist
                var checkDB = ctx.tQQDatabases.Where(s => s.DatabaseId == model.UsingDatabaseId && s.IsActive).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                UpdateImportedViewViewModel vm = new UpdateImportedViewViewModel();

                var view = ctx.tQQSQLViews.Where(a => a.SQLViewId == model.SqlViewId).FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // A missing or empty upload sends the call down the metadata-only branch at the
                // end.
                string txtScript = string.Empty;
                if (model.Data != null)
                {
                    txtScript = Utility.ReadTextFromBinary(model.Data);
                }

                if (!string.IsNullOrEmpty(txtScript))
                {
                    MSSQLParserHelper parser = new MSSQLParserHelper();

                    var parseResult = parser.ParseImportView(txtScript);

                    if (parseResult.ParseErrors != null && parseResult.ParseErrors.Count > 0)
                    {
                        foreach (var err in parseResult.ParseErrors)
                        {
                            throw new Exception(err.Message);
                        }
                    }

                    if (parseResult.Visitor.TechnicalImportedViewName.Length > 128)
                    {
                        throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 128));
                    }


                    //Check for duplication
                    var query = ctx.tQQSQLViews.Where(a => a.SQLName.Equals(parseResult.Visitor.TechnicalImportedViewName) && a.SQLViewId != model.SqlViewId);
                    if (query.Count() > 0)
                    {
                        throw new Exception("This technical name already exists on either database or view management table.");
                    }

                    //Check for query dependency
                    if (!parseResult.Visitor.TechnicalImportedViewName.ToLower().Equals(view.SQLName.ToLower()))
                    {
                        var queries = ctx.tQQSQLExecs.Where(a => a.FromObjectName.Equals(view.SQLName)).ToList();
                        if (queries.Count > 0)
                        {
                            throw new Exception("Some queries are using this view, you cannot change the view name in your new uploaded file.");
                        }
                    }

                    //check for create of different db
                    var db = ctx.tQQDatabases.Where(a => a.DatabaseId == model.UsingDatabaseId).FirstOrDefault();
                    if (db != null)
                    {
                        var dbnames = GetDatabaseNames(txtScript);
                        foreach (var name in dbnames)
                        {
                            if (!name.Trim().ToLower().Equals(db.Database.ToLower()))
                            {
                                throw new Exception(string.Format("Create view failed! You cannot create view outside of {0} database.", db.Database));
                            }
                        }

                        // The current view is dropped from the dbo schema by its stored technical
                        // name before the new script runs.
                        var sql = string.Format("IF  EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(N'[dbo].[{0}]')) DROP VIEW [dbo].[{0}]", view.SQLName);
                        _executor.ExecuteNonQuery(sql);

                        //sperate text to exec - note: split text if there are GO keywords within until EOF
                        Regex rgx = new Regex(@"^\s*\bGO\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        string[] sqlScritpt = rgx.Split(txtScript); 
                        try
                        {
                            foreach (string str in sqlScritpt)
                            {
                                // Pieces that hold only whitespace, such as the text before a
                                // leading GO, are skipped.
                                if (str.Length > 0 && !string.IsNullOrEmpty(str.Trim()))
                                {
                                    _executor.ExecuteNonQuery(str);
                                }                   
                            }
                        }
                        catch
                        {
                            // restore the previous view from its stored script
                            string newViewName = "[dbo].[" + (parseResult.Visitor.TechnicalImportedViewName ?? string.Empty).Replace("]", "]]") + "]";
                            _executor.ExecuteNonQuery(string.Format("IF  EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(@p0)) DROP VIEW {0}", newViewName), newViewName);
                            foreach (string oldStr in rgx.Split(view.ViewContent ?? string.Empty))
                            {
                                if (oldStr.Length > 0 && !string.IsNullOrEmpty(oldStr.Trim()))
                                {
                                    _executor.ExecuteNonQuery(oldStr);
                                }
                            }
                            throw;
                        }

                        // The metadata is written only after every batch has succeeded. The
                        // catalog, schema and server are taken from the selected database row.
                        view.SQLName = parseResult.Visitor.TechnicalImportedViewName;
                        view.ViewName = model.ViewName;
                        view.ViewContent = txtScript;
                        view.SQLCatalog = db.Database;
                        view.SQLSchema = db.Schema;
                        view.SourceServerName = db.ServerInstance;
                        view.SQLTip = model.ViewTip;
                        view.SQLComment = model.ViewDescr;
                        view.DateLastChanged = DateTime.Now;
                        view.IsCreatedView = false;

                        string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                        var stt = ctx.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (stt != null)
                        {
                            view.StatusId = stt.StatusId;
                        }


                        // ChangedBy comes from a second lookup by user id.
                        var item = ctx.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                        if (item != null)
                        {
                            view.ChangedBy = item.UserName;

                        }

                        ctx.tQQSQLViews.Attach(view);
                        ctx.Entry(view).State = System.Data.Entity.EntityState.Modified;
                        ctx.SaveChanges();                      

                        vm.IsSuccess = true;
                        vm.ViewStatus = stt.StatusDescription;
                        vm.ViewContent = view.ViewContent;
                    }
                }
                else
                {
                    // The metadata-only path leaves SQLName and ViewContent as they were, but
                    // still moves the status to AllSaved.
                    view.ViewName = model.ViewName;                   
                    view.SQLTip = model.ViewTip;
                    view.SQLComment = model.ViewDescr;
                    view.DateLastChanged = DateTime.Now;                   

                    string sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var stt = ctx.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (stt != null)
                    {
                        view.StatusId = stt.StatusId;
                    }

                    var item = ctx.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                    if (item != null)
                    {
                        view.ChangedBy = item.UserName;

                    }

                    ctx.tQQSQLViews.Attach(view);
                    ctx.Entry(view).State = System.Data.Entity.EntityState.Modified;
                    ctx.SaveChanges();               
                    vm.IsSuccess = true;

                    vm.ViewStatus = stt.StatusDescription;
                }                    

                return vm;
            }
        }
        #endregion
    }
}
