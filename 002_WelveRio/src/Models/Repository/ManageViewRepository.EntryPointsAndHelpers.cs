/*
 * Forms the public entry points of the view-management repository and the helpers they share. Each
 * public method first checks the caller's role and permission level through
 * Utility.VerifyUserRole. It throws an Exception naming the required level when that check fails,
 * then calls the MSSQL or MySQL variant chosen by ConnectionSQLModel.DBSystem, and returns null
 * when that setting matches neither. The private helpers read the same DBSystem setting to pick
 * regex patterns, name-length limits and which Entity Framework context to query.
 * GetViewsToUseMSSQL is one backend variant: it validates the user and database, then lists the
 * active views for that database's catalog and schema.
 */
using ClosedXML.Excel;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Update view status.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public BooleanViewModel UpdateViewStatus(UpdateViewStatusBindingModel model, string userId)
        {
            // The permission check comes before any database work, so a caller without ManageView
            // at Use level gets an exception and neither backend method runs.
            try
            {
                // check permissions for the user
                PELRIMEXRole requiredRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel requiredPerm = PELRIMEXPermissionLevel.Use;
                // VerifyUserRole returns a plain bool; a false is turned into an Exception whose
                // message holds the role's enum description and the permission level name, ending
                // in "- Use" here.
                bool isHavePermission = Utility.VerifyUserRole(userId, requiredRole, requiredPerm);
                if (!isHavePermission)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredPerm.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }

                // Dispatch reads the shared ConnectionSQLModel.DBSystem value; with any value
                // other than MSSQL or MySQL the method falls through and returns null rather than
                // throwing.
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return UpdateViewStatusMSSQL(model, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return UpdateViewStatusMySQL(model, userId);
                }

                return null;
            }
            catch (Exception)
            {
                // The catch only rethrows, so the permission exception and any backend exception
                // reach the caller with their original stack trace.
                throw;
            }
        }
        /// <summary>
        /// Check definition clause of data type.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public DefineClauseDataTypeColumnViewModel CheckDefineClauseDataType(DefineClauseDataTypeColumnsBindingModel model, string userId)
        {
            // Same guard and dispatch as UpdateViewStatus: the ManageView role at Use level, then
            // the backend variant chosen by DBSystem.
            try
            {
                // check permissions for the user
                PELRIMEXRole requiredRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel requiredPerm = PELRIMEXPermissionLevel.Use;
                bool isHavePermission = Utility.VerifyUserRole(userId, requiredRole, requiredPerm);
                if (!isHavePermission)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredPerm.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return CheckDefineClauseDataTypeMSSQL(model, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return CheckDefineClauseDataTypeMySQL(model, userId);
                }

                // Null here means the configured DBSystem is neither MSSQL nor MySQL, not that the
                // clause check failed.
                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Create new imported view.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public CreateImportedViewViewModel CreateImportedView(ImportViewBindingModel model, string userId)
        {
            // Creating an imported view needs the same ManageView/Use level as the other
            // view-editing entry points; the model and user id are handed on as they are.
            try
            {
                // check permissions for the user
                PELRIMEXRole requiredRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel requiredPerm = PELRIMEXPermissionLevel.Use;
                bool isHavePermission = Utility.VerifyUserRole(userId, requiredRole, requiredPerm);
                if (!isHavePermission)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredPerm.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return CreateImportedViewMSSQL(model, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return CreateImportedViewMySQL(model, userId);
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Update imported view.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public UpdateImportedViewViewModel UpdateImportedView(ImportViewBindingModel model, string userId)
        {
            // Update of an imported view follows the same pattern: the permission guard first,
            // then the DBSystem-specific method, with null for an unknown system.
            try
            {
                // check permissions for the user
                PELRIMEXRole requiredRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel requiredPerm = PELRIMEXPermissionLevel.Use;
                bool isHavePermission = Utility.VerifyUserRole(userId, requiredRole, requiredPerm);
                if (!isHavePermission)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredPerm.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }
                
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return UpdateImportedViewMSSQL(model, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return UpdateImportedViewMySQL(model, userId);
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Get imported view info from upload file.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ImportedViewInfoViewModel GetImportViewInfoFromUploadFile(ImportViewBindingModel model, string userId)
        {
            // Reading view info from an uploaded file is guarded like an edit, at ManageView/Use
            // level, even though it only returns information.
            try
            {
                // check permissions for the user
                PELRIMEXRole requiredRole = PELRIMEXRole.ManageView;
                PELRIMEXPermissionLevel requiredPerm = PELRIMEXPermissionLevel.Use;
                bool isHavePermission = Utility.VerifyUserRole(userId, requiredRole, requiredPerm);
                if (!isHavePermission)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredPerm.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }
                
                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    return GetImportViewInfoFromUploadFileMSSQL(model, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetImportViewInfoFromUploadFileMySQL(model, userId);
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get list of views to use.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public GetViewsToUseViewModel GetViewsToUse(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            try
            {
                // check permissions for the user
                PELRIMEXRole requiredRole = PELRIMEXRole.ManageQQ;
                // Unlike the other entry points, listing views to use needs the ManageQQ role at
                // View level, not ManageView at Use.
                PELRIMEXPermissionLevel requiredPerm = PELRIMEXPermissionLevel.View;
                bool isHavePermission = Utility.VerifyUserRole(userId, requiredRole, requiredPerm);
                if (!isHavePermission)
                {
                    string errMsg = $"Requires role level '{Utility.GetEnumDescription(requiredRole)} - {requiredPerm.ToString()}' for this action.";
                    throw new Exception(errMsg);
                }

                if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                {
                    // sqlExecId is only passed on; the backend method uses it to add the view that
                    // saved execution reads from.
                    return GetViewsToUseMSSQL(model, sqlExecId, userId);
                }
                else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                {
                    return GetViewsToUseMySQL(model, sqlExecId, userId);
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Private Methods
        /// <summary>
        /// Collects the database names written after FROM and JOIN in the SQL text, with FROM names
        /// first and JOIN names after, each in match order and without repeats; returns null when
        /// neither pattern matches at all.
        /// </summary>
        private List<string> GetDatabaseNames(string source)
        {
            Regex regexFrom = null;
            Regex regexJoin = null;
            if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
            {
                // For SQL Server the database group is the lazily matched text up to the first dot
                // after the keyword and the schema group the text up to the next dot, so "FROM
                // [Sales].[dbo].[Orders]" gives "[Sales]." and "[dbo].".
                regexFrom = new Regex(@"FROM (?<database>\[?.+?[\w]?\]?\.)(?<schema>\[?.+?\w]?\]?\.)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                regexJoin = new Regex(@"JOIN (?<database>\[?.+?[\w]?\]?\.)(?<schema>\[?.+?\w]?\]?\.)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            } else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
            {
                // For MySQL the second group must end in a backtick, so "FROM `shop`.`orders`"
                // gives database "`shop`." and table "`orders`".
                regexFrom = new Regex(@"FROM (?<database>\`?.+?[\w]?\`?\.)(?<table>\`?.+?\w]?\`)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                regexJoin = new Regex(@"JOIN (?<database>\`?.+?[\w]?\`?\.)(?<table>\`?.+?\w]?\`)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            }

            MatchCollection matchesFrom = regexFrom.Matches(source);
            MatchCollection matchesJoin = regexJoin.Matches(source);

            // rs has one slot per match, FROM matches first and JOIN matches after them at offset
            // matchesFrom.Count; slots for skipped matches stay null and are dropped at the end.
            string[] rs = new string[matchesFrom.Count + matchesJoin.Count];
            if (matchesFrom.Count > 0 || matchesJoin.Count > 0)
            {
                for (int i = 0; i < matchesFrom.Count; i++)
                {
                    // Matches whose database text begins with "(" or with the "--" comment marker
                    // leave their slot null; on SQL Server a schema group containing "=" does too.
                    if (!matchesFrom[i].Groups["database"].Value.Trim().StartsWith("("))
                    {
                        if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                        {
                            if (!matchesFrom[i].Groups["schema"].Value.Contains("=") && !matchesFrom[i].Groups["database"].Value.Trim().StartsWith("--"))
                            {
                                // The cleanup removes the lowercase words "from " and "select ",
                                // every "dbo" and every dot, then trims spaces and square
                                // brackets, turning "[Sales]." into "Sales".
                                rs[i] = matchesFrom[i].Groups["database"].Value.Replace("from ", string.Empty)
                                    .Replace("dbo", string.Empty)
                                    .Replace("select ", string.Empty)
                                    .Replace(".", string.Empty)
                                    .Trim()
                                    .Trim(new char[] { '[', ']' });
                            }
                        } else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                        {
                            if (!matchesFrom[i].Groups["database"].Value.Trim().StartsWith("--"))
                            {
                                // The MySQL cleanup has no "dbo" removal and trims backticks
                                // instead of brackets, so "`shop`." becomes "shop".
                                rs[i] = matchesFrom[i].Groups["database"].Value.Replace("from ", string.Empty)
                                    .Replace("select ", string.Empty)
                                    .Replace(".", string.Empty)
                                    .Trim()
                                    .Trim(new char[] { '`' });
                            }
                        }
                        
                    }
                }
                for (int j = 0; j < matchesJoin.Count; j++)
                {
                    // isJoin is set only when this JOIN slot was filled, so the keyword stripping
                    // below never reads a null slot.
                    bool isJoin = false;
                    if (!matchesJoin[j].Groups["database"].Value.Trim().StartsWith("("))
                    {
                        if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
                        {
                            if (!matchesJoin[j].Groups["schema"].Value.Contains("=") && !matchesJoin[j].Groups["database"].Value.Trim().StartsWith("--"))
                            {
                                rs[j + matchesFrom.Count] = matchesJoin[j].Groups["database"].Value.Replace("from ", string.Empty)
                                    .Replace("dbo", string.Empty)
                                    .Replace("select ", string.Empty)
                                    .Replace(".", string.Empty)
                                    .Trim()
                                    .Trim(new char[] { '[', ']' });
                                isJoin = true;
                            }
                        } else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
                        {
                            if (!matchesJoin[j].Groups["database"].Value.Trim().StartsWith("--"))
                            {
                                rs[j + matchesFrom.Count] = matchesJoin[j].Groups["database"].Value.Replace("from ", string.Empty)
                                    .Replace("select ", string.Empty)
                                    .Replace(".", string.Empty)
                                    .Trim()
                                    .Trim(new char[] { '`' });
                                isJoin = true;
                            }
                        }
                        
                    }
                    if (isJoin)
                    {
                        // When the captured name still holds the word "join" in any case, the slot
                        // is replaced by the lowercased text after its first occurrence; other
                        // slots keep their original case.
                        int indexWord = rs[j + matchesFrom.Count].ToLower().IndexOf("join");
                        if (indexWord != -1)
                        {
                            string buffStr = rs[j + matchesFrom.Count].ToLower().Substring(indexWord + ("join").Length);
                            rs[j + matchesFrom.Count] = buffStr;
                        }
                    }
                }

                // buffIndex records the slot of the first name added, and the final check skips
                // that slot so that name is not added a second time.
                int buffIndex = -1;
                List<string> result = new List<string>();
                for (int x = 0; x < rs.Length; x++)
                {
                    // A name that appears in two or more slots is added by the check below only
                    // when it is not already in the result.
                    bool isValue = false;
                    if (rs[x] != null)
                    {
                        // The inner scan sets isValue when another non-null slot holds the same
                        // trimmed name; the comparison is case-sensitive, so "Sales" and "sales"
                        // are both kept. Its else branch seeds result with the first non-null
                        // slot, because y == x always reaches it.
                        for (int y = 0; y < rs.Length; y++)
                        {
                            if (rs[y] != null)
                            {
                                if (x != y && rs[x].Trim().Equals(rs[y].Trim()))
                                    isValue = true;
                                else
                                {
                                    if (result.Count == 0)
                                    {
                                        result.Add(rs[x].Trim());
                                        buffIndex = x;
                                    }
                                }
                            }
                        }
                    }
                    if (!(x == buffIndex))
                    {
                        // Trace for rs = {"A", null, "B", "A"}: slot 0 seeds result, slot 1 is
                        // null, slot 2 is unique and added, slot 3 repeats a name already present
                        // and is skipped, giving {"A", "B"}.
                        if (!String.IsNullOrEmpty(rs[x]) && !(isValue && result.Contains(rs[x].Trim())))
                            result.Add(rs[x].Trim());
                    }
                }

                return result;
            }

            // Callers get null here, not an empty list, when neither FROM nor JOIN matched.
            return null;
        }

        /// <summary>
        /// Builds a new view name by appending Utility.CreateRandomString(5, "_Cloned_") to
        /// viewName, retrying until the candidate is not among the stored view names.
        /// </summary>
        private string GetCloneViewName(string viewName, string technicalViewName)
        {
            // The length limit is 128 for SQL Server and 64 for MySQL; with any other DBSystem it
            // stays 0, which makes remainLength negative.
            int maxStringLength = 0;
            if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
            {
                maxStringLength = 128;
            } else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
            {
                maxStringLength = 64;
            }
            int maxTries = 100;
            string cloneStr = "_Cloned_";
            int randomNumberLength = 5;
            // The budget is measured on technicalViewName plus 8 characters of marker and 5 for
            // the random part. On MySQL with a 55-character technical name: 64 - (55 + 8 + 5) =
            // -4, so 4 is passed to TruncateViewName, which drops 5 characters from viewName.
            int remainLength = maxStringLength - (technicalViewName.Length + cloneStr.Length + randomNumberLength);
            if (remainLength <= 0)
            {
                viewName = TruncateViewName(viewName, -remainLength);
            }
            // All stored view names are loaded into memory once, and each candidate is checked
            // against this list with List.Contains, which is case-sensitive.
            List<string> viewNames = new List<string>();
            if (ConnectionSQLModel.DBSystem == DBSystemName.MSSQL)
            {
                using (SQLServerEQQueryEntities sql = new SQLServerEQQueryEntities())
                {
                    viewNames = sql.tQQSQLViews.Select(a => a.ViewName).ToList();
                }
            } else if (ConnectionSQLModel.DBSystem == DBSystemName.MySQL)
            {
                using (MySQLEQQueryEntities sql = new MySQLEQQueryEntities())
                {
                    viewNames = sql.tqqsqlviews.Select(a => a.ViewName).ToList();
                }
            }
                
            // Up to 100 candidates are tried; the first one not in the list is returned, otherwise
            // the exception after the loop ends the method.
            for (int i = 0; i < maxTries; i++)
            {
                string tmpViewName = $"{viewName}{Utility.CreateRandomString(randomNumberLength, cloneStr)}";
                if (viewNames.Contains(tmpViewName))
                {
                    continue;
                }
                return tmpViewName;
            }

            throw new Exception("Unable to clone the view.");
        }

        private string TruncateViewName(string viewName, int numberOfString)
        {
            // Drops numberOfString + 1 trailing characters, so a remainLength of exactly 0 still
            // shortens the name by one; Substring throws ArgumentOutOfRangeException when that
            // count exceeds the name's length.
            return viewName.Substring(0, viewName.Length - numberOfString - 1);
        }

        private string GetTechnicalName(string viewName, string databaseName)
        {
            // Spaces become underscores in both parts, e.g. "Sales Report" on "Main DB" gives
            // "vQQ_Sales_Report_Main_DB"; other characters are kept as they are.
            return "vQQ_" + viewName.Replace(' ', '_') + "_" + databaseName.Replace(' ', '_');
        }

        /// <summary>
        /// Checks a view's column list pairwise, comparing ColumnName and NewColumnName
        /// case-insensitively with null treated as empty. It throws on the first clash between two
        /// rows that are both displayed on output, and otherwise returns true.
        /// </summary>
        private bool ValidateColumnList(List<ViewColumnListBindingModel> model)
        {
            // rule 1: must display on output its own name
            bool isValid = true;
            // isValid starts true and becomes false as soon as any row is displayed, so true at
            // the end means no displayed row at all, which includes an empty list.
            int index = 0;
            foreach (var outerLoop in model)
            {
                if (outerLoop.DisplayOnOutput)
                {
                    isValid = false;
                }

                int index1 = 0;
                string buffOuter1 = string.IsNullOrEmpty(outerLoop.ColumnName) ? "" : outerLoop.ColumnName.ToLower();
                string buffOuter2 = string.IsNullOrEmpty(outerLoop.NewColumnName) ? "" : outerLoop.NewColumnName.ToLower();
                foreach (var innerLoop in model)
                {
                    // Each unordered pair is visited twice, once in each order, so a clash is
                    // caught whichever row comes first; every message points at the inner row's
                    // ExcelColumn.
                    if (index != index1)
                    {
                        string buffInner1 = string.IsNullOrEmpty(innerLoop.ColumnName) ? "" : innerLoop.ColumnName.ToLower();
                        string buffInner2 = string.IsNullOrEmpty(innerLoop.NewColumnName) ? "" : innerLoop.NewColumnName.ToLower();
                        // rule 2: column name and new name must unique for all with display on output checked
                        if (buffOuter1.Equals(buffInner1))
                        {
                            if (buffOuter2.Equals(buffInner2))
                            {
                                if (outerLoop.DisplayOnOutput && innerLoop.DisplayOnOutput)
                                {
                                    throw new Exception($"View output field {(string.IsNullOrEmpty(innerLoop.ColumnName) ? innerLoop.NewColumnName : innerLoop.ColumnName)} is specified more than once. See Excel column: {innerLoop.ExcelColumn}");
                                }
                            }
                        }
                        // Catches a rename onto another row's unrenamed name. With row X
                        // {ColumnName "Amount"} and row Y {ColumnName "Total", NewColumnName
                        // "amount"}, both displayed, and Y as the outer row: "amount" equals X's
                        // ColumnName and X has no new name, so this throws naming Amount and X's
                        // Excel column.
                        if (buffOuter2.Equals(buffInner1))
                        {
                            if (string.IsNullOrEmpty(buffInner2) && outerLoop.DisplayOnOutput && innerLoop.DisplayOnOutput)
                            {
                                throw new Exception($"View output field {innerLoop.ColumnName} is specified more than once. See Excel column: {innerLoop.ExcelColumn}");
                            }
                        }
                        // Broader than the check above: a non-empty new name clashes with another
                        // displayed row's new name or its original ColumnName even when that row
                        // is itself renamed, e.g. A renamed to B against B renamed to C.
                        if (!String.IsNullOrEmpty(buffOuter2))
                        {
                            if (buffOuter2.Equals(buffInner2) || buffOuter2.Equals(buffInner1))
                            {
                                if (outerLoop.DisplayOnOutput && innerLoop.DisplayOnOutput)
                                {
                                    throw new Exception($"View output field {outerLoop.NewColumnName} is specified more than once. See Excel column: {innerLoop.ExcelColumn}");
                                }
                            }
                        }
                    }
                    index1++;
                }

                index++;
            }

            // rule 3: at least one column must be checked
            if (isValid)
                throw new Exception($"There is no column has display on output checked in column list. Please edit your view and try again.");

            return true;
        }

        private bool ValidateConditionList(ViewConditionListBindingModel model)
        {
            // selection only labels the message: it is the ColumnName, or CustomCondition when no
            // column is set.
            string selection = (string.IsNullOrEmpty(model.ColumnName) ? model.CustomCondition : model.ColumnName);
            // rule 1: must have FromValue
            if (string.IsNullOrEmpty(model.FromValue))
            {
                // Only a null or empty FromValue fails; a value of spaces passes, and no other
                // field is checked here.
                throw new Exception($"You must supply value for the selection {selection}. Your work cannot be saved or processed without it.");
            }
            return true;
        }
        #endregion Private Methods

        #region MSSQL
        /// <summary>
        /// Get list of views to use.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private GetViewsToUseViewModel GetViewsToUseMSSQL(CommonPELRIMEXRequestModel model, int sqlExecId, string userId)
        {
            // Every query runs inside one context, which is disposed on return; FirstOrDefault and
            // ToList materialize their results before that.
            using (SQLServerEQQueryEntities sql = new SQLServerEQQueryEntities())
            {
                // A user with LockoutEnabled set counts as inactive and is rejected the same way
                // as an unknown Id.
                var user = sql.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The database row supplies the Database and Schema values that views are matched
                // against as SQLCatalog and SQLSchema.
                var checkDB = sql.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (checkDB == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                GetViewsToUseViewModel result = new GetViewsToUseViewModel();
                // The Active status row is found by comparing its description with the enum's
                // description text, not by a fixed id.
                string sttActiveStr = Utility.GetEnumDescription(Constants.Status.Active);
                var sttActive = sql.tQQStatus.Where(a => a.StatusDescription.Equals(sttActiveStr)).FirstOrDefault();
                if (sttActive != null)
                {
                    // AsEnumerable switches to in-memory evaluation before AutoMapper maps each
                    // row, so the mapping is not translated to SQL.
                    result.Data = sql.tQQSQLViews.Where(a => a.SQLCatalog.Equals(checkDB.Database) && a.SQLSchema.Equals(checkDB.Schema) && a.StatusId == sttActive.StatusId)
                                    .AsEnumerable().Select(f => AutoMapper.Mapper.Map<ViewToUseViewModel>(f)).ToList();
                    // Each mapped item gets its status description through a separate query, one
                    // round trip per view.
                    foreach (var item in result.Data)
                    {
                        item.ViewStatus = sql.tQQStatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                    }
                }

                // sqlExecId points at a saved execution; its FromObjectName is matched to a view
                // by SQLName, with no filter on catalog, schema or status.
                var query = sql.tQQSQLExecs.Where(a => a.SQLExecId == sqlExecId).FirstOrDefault();
                if (query != null)
                {
                    var view = sql.tQQSQLViews.Where(a => a.SQLName.Equals(query.FromObjectName)).FirstOrDefault();
                    if (view != null)
                    {
                        // If no "Active" status row exists, the view counts as not active.
                        if (sttActive == null || view.StatusId != sttActive.StatusId)
                        {
                            // Only a non-active view is appended here, with its own status
                            // description, so the view the execution reads from is listed even
                            // when inactive. An active view in another catalog or schema is not
                            // added.
                            var viewModel = AutoMapper.Mapper.Map<ViewToUseViewModel>(view);
                            viewModel.ViewStatus = sql.tQQStatus.Where(a => a.StatusId == view.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                            result.Data.Add(viewModel);
                        }
                    }
                }

                return result;
            }
        }
        #endregion MSSQL
    }
}
