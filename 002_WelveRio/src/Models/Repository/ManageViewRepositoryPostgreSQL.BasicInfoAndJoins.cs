/*
 * Validates a caller and a target database, then saves or reads SQL view definitions and asks
 * PostgreSQL functions for table columns and foreign-key join clauses. Each method opens its own
 * context, checks that the user exists and is not locked out, calls EnsureDatabaseAssignment, and
 * requires an active database row before it does any work. Update and create map a binding model
 * onto a tQQSQLView entity with AutoMapper and fill in the audit and status fields. Create also
 * runs inside an explicit transaction. The two lookup methods pass bound parameters to database
 * functions through _executor, and the detail method joins a view with the queries that read from
 * it.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using Npgsql;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryPostgreSQL: ManageViewRepositoryBase
    {
        /// <summary>
        /// Returns IsSuccess and the resulting status description. No row is loaded first: a new
        /// entity is built from the model, attached, and saved as a full update keyed by SQLViewId.
        /// </summary>
        private UpdateBasicInformationViewModel UpdateBasicInformationPostgreSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            // A fresh context is created per call and disposed on return, so no tracked entities
            // are shared between these methods.
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                // The 64-character limit is checked before any database access. A null SQLName
                // raises a NullReferenceException here instead of this message.
                if (model.SQLName.Length > 64)
                {
                    throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                }
                // LockoutEnabled is treated as inactive, so a locked-out user is rejected before
                // the database check.
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // Called after the user check and before the database lookup. Any exception it
                // throws ends the method before the view is touched.
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var updatedObj = Mapper.Map<tQQSQLView>(model);

                var viewToUpdate = context.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (viewToUpdate == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Name uniqueness excludes the view's own id. Keeping view 7's current name
                // passes, but taking a name held by view 9 throws.
                var checkingUpdatedQueryName = context.tQQSQLViews.FirstOrDefault(a => a.SQLName == updatedObj.SQLName && a.SQLViewId != updatedObj.SQLViewId);
                if (checkingUpdatedQueryName != null)
                {
                    throw new Exception("View name is in used.");
                }

                // If the second user lookup finds no row, ChangedBy keeps whatever value the
                // mapper produced.
                var finalizingUser = context.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);
                if (finalizingUser != null)
                {
                    updatedObj.ChangedBy = finalizingUser.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;

                // The status is chosen from the two lists. For example, 2 controlling tables and 3
                // selected columns give AllSaved, while 2 tables and 0 columns give InProcess. If
                // no status row matches the enum description, StatusId keeps its mapped value.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    string sttStr = WelveRio.Helpers.Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    string sttStr = WelveRio.Helpers.Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }

                // Attaching and then marking the entity Modified makes Entity Framework write
                // every mapped property in the UPDATE. Any field the mapper leaves at its default
                // overwrites the stored value.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                var result = new UpdateBasicInformationViewModel();
                // SaveChanges returns the number of affected rows, so success means at least one
                // row was written.
                result.IsSuccess = context.SaveChanges() > 0;
                // The description is read through the entity's tQQStatus navigation, not from the
                // status rows looked up above.
                result.ViewStatus = updatedObj.tQQStatus.StatusDescription;

                return result;
            }
        }

        /// <summary>
        /// Inserts a new view with status InProcess and audit fields set, and returns the generated
        /// SQLViewId. All steps run in one transaction that is rolled back on any exception.
        /// </summary>
        private AddCreatedViewViewModel CreateBasicInformationPostgreSQL(AddCreatedViewBindingModel model, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                using (var transaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        // The validation throws sit inside the try, so they also pass through the
                        // Rollback in the catch before reaching the caller.
                        if (model.SQLName.Length > 64)
                        {
                            throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                        }
                        var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                        if (user == null)
                        {
                            throw new Exception("User Id is not found or inactive.");
                        }

                        EnsureDatabaseAssignment(userId, model.DatabaseId);

                        var database = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                        if (database == null)
                        {
                            throw new Exception("Database Id is not found or inactive.");
                        }

                        var newObj = Mapper.Map<tQQSQLView>(model);

                        // Unlike the update path, the name is compared against every existing
                        // view, since the new view has no id yet.
                        var checkingQueryName = context.tQQSQLViews.FirstOrDefault(a => a.SQLName == model.SQLName);
                        if (checkingQueryName != null)
                        {
                            throw new Exception("View name is in used.");
                        }

                        string sttStr = WelveRio.Helpers.Utility.GetEnumDescription(Constants.Status.InProcess);
                        var status = context.tQQStatuses.FirstOrDefault(a => a.StatusDescription == sttStr);
                        if (status != null)
                        {
                            newObj.StatusId = status.StatusId;
                        }

                        var creatingUser = context.tQQAspNetUsers.FirstOrDefault(a => a.Id == userId);
                        if (creatingUser != null)
                        {
                            newObj.CreatedBy = creatingUser.UserName;
                            newObj.ChangedBy = creatingUser.UserName;
                        }
                        // DateCreated and DateLastChanged come from two separate DateTime.Now
                        // calls, so they can differ slightly.
                        newObj.DateCreated = DateTime.Now;
                        newObj.DateLastChanged = DateTime.Now;

                        //Get IsCreatedView (If IsUnionAll is True then IsCreatedView is False, else IsCreatedView is True)
                        newObj.IsCreatedView = model.IsUnionAll ? false : true;

                        //Get database information
                        var databaseObj = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);
                        // The server, catalog and schema are copied from the database row, so the
                        // saved view records where it was defined.
                        if (databaseObj != null)
                        {
                            newObj.SourceServerName = databaseObj.ServerInstance;
                            newObj.SQLCatalog = databaseObj.Database;
                            newObj.SQLSchema = databaseObj.Schema;
                        }

                        //update view select with Union All and Union type
                        if (model.IsUnionAll)
                        {
                            // Called before newObj is added and saved. Any property it sets on
                            // newObj is included in the insert below.
                            var unionAllAndUnionType = UnionAllAnyViewPostgreSQL(newObj, model.ViewsUnionAll, model.UnionType, userId);
                        }
                        context.tQQSQLViews.Add(newObj);
                        // SaveChanges must run before Commit and before SQLViewId is read, because
                        // the store-generated key is filled in on save.
                        context.SaveChanges();

                        transaction.Commit();
                        var result = new AddCreatedViewViewModel()
                        {
                            SQLViewId = newObj.SQLViewId
                        };

                        return result;
                    }
                    catch (Exception)
                    {
                        // Rollback undoes whatever SaveChanges wrote. The bare throw rethrows the
                        // original exception with its stack trace.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches column information for one table through the fQQGetTableInformation function and
        /// returns it with the caller's ItemIndex.
        /// </summary>
        private GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClausePostgreSQL(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                var result = new GetColumnsForTableDefineOnClauseViewModel();

                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // This lookup repeats the query without the IsActive filter. Because the active
                // lookup for the same id already succeeded, this branch is taken in the normal
                // flow.
                var databaseObj = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);
                if (databaseObj != null)
                {
                    // The table name, database name, user id and right-table flag are passed as
                    // bound Npgsql parameters, not concatenated into the SQL text.
                    string queryString = @"SELECT * FROM public.""fQQGetTableInformation""(@TableName, @database, @UserId, @IsRightTable)";
                    var Params = new NpgsqlParameter[]
                    {
                        new NpgsqlParameter () { ParameterName = "@TableName", Value = model.TableName, Direction = System.Data.ParameterDirection.Input },
                        new NpgsqlParameter () { ParameterName = "@database", Value = databaseObj.Database, Direction = System.Data.ParameterDirection.Input },
                        new NpgsqlParameter () { ParameterName = "@UserId", Value = userId, Direction = System.Data.ParameterDirection.Input },
                        new NpgsqlParameter () { ParameterName = "@IsRightTable", Value = model.IsRightTable, Direction = System.Data.ParameterDirection.Input }
                    };

                    List<NpgsqlParameter> paramList = Params.ToList();
                    // Each row returned by the function is mapped to
                    // GetColumnForTableDefineOnClauseViewModel, and the rows become
                    // result.Columns.
                    var Columns = _executor.ExecuteRawQuery<GetColumnForTableDefineOnClauseViewModel>(queryString, paramList.ToArray());
                    result.Columns = Columns;
                    // ItemIndex is echoed back unchanged so the caller can match the reply to the
                    // item that requested it.
                    result.ItemIndex = model.ItemIndex;
                }

                return result;
            }
        }

        /// <summary>
        /// Asks fQQSearchingFKRelationShip for the foreign-key join clauses between a target table
        /// and its relating tables, and returns them with the caller's TableIndex.
        /// </summary>
        private GetOnClauseRelationshipsViewModel GetOnClausesForTablePostgreSQL(GetOnClauseBindingModel model, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                var result = new GetOnClauseRelationshipsViewModel();

                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var databaseObj = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);

                if (databaseObj != null)
                {
                    // With an empty or null RelatingTables string, no query runs: OnClauses stays
                    // unset and only TableIndex is returned.
                    if (!string.IsNullOrEmpty(model.RelatingTables))
                    {
                        // A value wrapped as N'…' is unwrapped by dropping the first two
                        // characters and the last one. For example, "N'orders'" has length 9, so
                        // Substring(2, 6) yields "orders"; unwrapped names pass through as they
                        // are.
                        string targetTable = model.TargetTable.StartsWith("N'") && model.TargetTable.EndsWith("'")
                                                ? model.TargetTable.Substring(2, model.TargetTable.Length - 3)
                                                : model.TargetTable;
                        string relatingTable = model.RelatingTables.StartsWith("N'") && model.RelatingTables.EndsWith("'")
                                                ? model.RelatingTables.Substring(2, model.RelatingTables.Length - 3)
                                                : model.RelatingTables;

                        // The aliases are passed as given, without the N'…' unwrapping applied to
                        // the table names.
                        string queryString = @"SELECT * FROM public.""fQQSearchingFKRelationShip""(@databaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases);";
                        var Params = new NpgsqlParameter[]
                        {
                            new NpgsqlParameter () { ParameterName = "@databaseName", Value = databaseObj.Database, Direction = System.Data.ParameterDirection.Input },
                            new NpgsqlParameter () { ParameterName = "@targetTable", Value = targetTable, Direction = System.Data.ParameterDirection.Input },
                            new NpgsqlParameter () { ParameterName = "@targetAlias", Value =model.TargetAlias, Direction = System.Data.ParameterDirection.Input },
                            new NpgsqlParameter () { ParameterName = "@relatingTables", Value = relatingTable, Direction = System.Data.ParameterDirection.Input },
                            new NpgsqlParameter () { ParameterName = "@relatingAliases", Value = model.RelatingAliases, Direction = System.Data.ParameterDirection.Input }
                        };
                        List<NpgsqlParameter> paramList = Params.ToList();
                        var Columns = _executor.ExecuteRawQuery<GetOnClauseRelationshipViewModel>(queryString, paramList.ToArray());
                        result.OnClauses = Columns;
                    }
                    // TableIndex is set whenever the database row exists, including when no
                    // relating tables were given.
                    result.TableIndex = model.TableIndex;
                }

                return result;
            }
        }

        /// <summary>
        /// Loads one view by id, maps it to the detail model, and adds its status and the list of
        /// queries that read from it, each with its own status.
        /// </summary>
        private GetImportedViewDetailViewModel GetDetailImportedViewPostgreSQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _postgreSQLEQQDbContext.Create())
            {
                var user = context.tQQAspNetUsers.FirstOrDefault(s => s.Id == userId && !s.LockoutEnabled);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var database = context.tQQDatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view is looked up by id alone. model.DatabaseId is used only for the access
                // and active checks above.
                var result = context.tQQSQLViews
                            .Where(s => s.SQLViewId == id)
                            .FirstOrDefault();

                if (result == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                var viewRs = Mapper.Map<GetImportedViewDetailViewModel>(result);

                // Status is null when no status row matches StatusId, because FirstOrDefault
                // returns null for the projected string.
                viewRs.Status = context.tQQStatuses.Where(a => a.StatusId == viewRs.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                // Fill list query using current view name

                var queryUsingViewList = context.tQQSQLExecs.Where(a => a.FromObjectName.Equals(viewRs.SQLName)).AsEnumerable();

                viewRs.QueryUsingViewList = queryUsingViewList.Select( f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();

                // Each status is fetched with its own query, one round trip per listed query.
                foreach (var item in viewRs.QueryUsingViewList)
                {
                    item.Status = context.tQQStatuses.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                }

                return viewRs;
            }
        }
    }
}
