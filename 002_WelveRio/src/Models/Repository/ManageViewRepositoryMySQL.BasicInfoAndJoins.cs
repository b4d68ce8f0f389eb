/*
 * Handles four MySQL-backed view-management requests: updating and creating a saved view's basic
 * record, listing a table's columns for defining a join's ON clause, and looking up foreign-key
 * relationships for an ON clause. Each method opens its own context from _mySQLEQQDbContext.
 * Before doing any work, each checks that the user exists with LockoutEnabled false, calls
 * EnsureDatabaseAssignment, and confirms the database is active. The first two write tqqsqlviews
 * rows, and only creation wraps its work in an explicit transaction. The last two run stored
 * procedures through _executor and echo the caller's index back so the result can be matched to
 * the requesting item.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using System;
using System.Data.Entity;
using System.Linq;
using MySql.Data.MySqlClient;
using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        /// <summary>
        /// Builds a detached entity from the binding model and saves it as Modified, so every
        /// scalar property the entity holds is written, including ones the mapping leaves at their
        /// default.
        /// </summary>
        private UpdateBasicInformationViewModel UpdateBasicInformationMySQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                // A name of exactly 64 characters passes; 65 throws before any database lookup.
                if (model.SQLName.Length > 64)
                {
                    throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.",
                        64));
                }

                // Users with LockoutEnabled true are treated the same as unknown ids and rejected.
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null) throw new Exception("User Id is not found or inactive.");

                // Check if user has access on particular database
                this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                // Only active databases are accepted; an inactive or unknown DatabaseId throws.
                var tqqDbEntity = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqDbEntity == null) throw new Exception("Database Id is not found or inactive.");

                // SQLViewId comes from the model through the mapping, so it decides which existing
                // row is overwritten.
                var updatedObj = Mapper.Map<tqqsqlview>(model);

                // The view is only tested for existence here; the loaded row is not used for the
                // update.
                var obj = context.tqqsqlviews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (!obj.Any())
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }

                // Checks name uniqueness against the other views only. For example, renaming view
                // 5 to a name held by view 7 throws, while keeping view 5's own name passes.
                var obj2 = context.tqqsqlviews.Where(a => a.SQLName == updatedObj.SQLName && a.SQLViewId != updatedObj.SQLViewId).FirstOrDefault();
                if (obj2 != null)
                {
                    throw new Exception("View name is in used.");
                }

                // This second lookup has no lockout filter; the earlier check already guaranteed a
                // match, so ChangedBy is set from the same user.
                var user2 = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                if (user2 != null)
                {
                    updatedObj.ChangedBy = user2.UserName;
                }
                updatedObj.DateLastChanged = DateTime.Now;

                // The status becomes AllSaved only when both lists are non-empty. For example, 2
                // controlling tables and 0 selected columns gives InProcess. If the status row is
                // missing, StatusId keeps the mapped value.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    var allSavedStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = context.tqqstatus.Where(a => a.StatusDescription == allSavedStr).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    var inProcessStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = context.tqqstatus.Where(a => a.StatusDescription == inProcessStr).FirstOrDefault();
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }

                // Attach plus Modified makes SaveChanges issue an UPDATE for the row without
                // loading it first.
                context.tqqsqlviews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                var result = new UpdateBasicInformationViewModel();
                // IsSuccess is true when at least one row was affected.
                result.IsSuccess = context.SaveChanges() > 0;
                // The status description is read through the entity's navigation property after
                // the save, so it reflects the StatusId just written.
                result.ViewStatus = updatedObj.tqqstatu.StatusDescription;

                return result;
            }
        }

        /// <summary>
        /// Validates, builds and inserts a new view record inside a transaction; any exception
        /// rolls the transaction back and is rethrown to the caller.
        /// </summary>
        private AddCreatedViewViewModel CreateBasicInformationMySQL(AddCreatedViewBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                using (var dbContextTransaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        if (model.SQLName.Length > 64)
                        {
                            throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.",
                            64));
                        }

                        var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                        if (user == null) throw new Exception("User Id is not found or inactive.");

                        // Check if user has access on particular database
                        this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                        var tqqDbEntity = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                        if (tqqDbEntity == null) throw new Exception("Database Id is not found or inactive.");

                        var insertedObj = Mapper.Map<tqqsqlview>(model);

                        // Unlike the update, this check covers all views because the new record
                        // has no id to exclude.
                        var sameSQLName = context.tqqsqlviews.Where(a => a.SQLName == model.SQLName).FirstOrDefault();
                        if (sameSQLName != null)
                        {
                            throw new Exception("View name is in used.");
                        }

                        // A newly created view starts as InProcess when that status row exists.
                        var inProcessStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                        var status = context.tqqstatus.Where(a => a.StatusDescription == inProcessStr).FirstOrDefault();
                        if (status != null)
                        {
                            insertedObj.StatusId = status.StatusId;
                        }

                        var user2 = context.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();
                        if (user2 != null)
                        {
                            insertedObj.CreatedBy = user2.UserName;
                            insertedObj.ChangedBy = user2.UserName;
                        }

                        insertedObj.DateCreated = DateTime.Now;
                        insertedObj.DateLastChanged = DateTime.Now;
                        // Union-all views are flagged as not created views; every other view is
                        // flagged as created.
                        insertedObj.IsCreatedView = !model.IsUnionAll;

                        // The server instance, catalog and schema are copied from the database
                        // record; the earlier check has already confirmed this record exists and
                        // is active.
                        var dbInfo = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                        if (dbInfo != null)
                        {
                            insertedObj.SourceServerName = dbInfo.ServerInstance;
                            insertedObj.SQLCatalog = dbInfo.Database;
                            insertedObj.SQLSchema = dbInfo.Schema;
                        }

                        // The union step receives the entity before it is added, so any changes it
                        // makes to insertedObj are saved by the same insert.
                        if (model.IsUnionAll)
                        {
                            var result = this.UnionAllAnyViewMySQL(insertedObj, model.ViewsUnionAll, model.UnionType, userId);
                        }
                        context.tqqsqlviews.Add(insertedObj);
                        // The save happens inside the open transaction and is only made permanent
                        // by the following Commit.
                        context.SaveChanges();
                        dbContextTransaction.Commit();

                        var returnResult = new AddCreatedViewViewModel();
                        // The id is read after SaveChanges, so it carries the value held once the
                        // insert has run.
                        returnResult.SQLViewId = insertedObj.SQLViewId;

                        return returnResult;
                    }
                    catch (Exception)
                    {
                        // The rollback comes before the rethrow, and the bare throw keeps the
                        // original exception and stack trace.
                        dbContextTransaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a table's columns for building an ON clause, using the stored procedure
        /// pQQGetTableInformation and tagging the result with the caller's ItemIndex.
        /// </summary>
        private GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClauseMySQL(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var returnModel = new GetColumnsForTableDefineOnClauseViewModel();

                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null) throw new Exception("User Id is not found or inactive.");

                // Check if user has access on particular database
                EnsureDatabaseAssignment(userId, model.DatabaseId);

                var tqqDbEntity = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqDbEntity == null) throw new Exception("Database Id is not found or inactive.");

                // This lookup repeats the earlier one without the IsActive filter; since the
                // active record was already found, the branch always runs.
                var tqqDbEntity2 = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (tqqDbEntity2 != null)
                {
                    // The four named placeholders are bound to the MySqlParameter array below, so
                    // table name, database and user id are sent as parameters rather than spliced
                    // into the SQL text.
                    var procName = "call pQQGetTableInformation (@TableName, @database, @UserId, @IsRightTable)";
                    var param = new MySqlParameter[4];
                    param[0] = new MySqlParameter()
                    {
                        ParameterName = "@TableName",
                        Value = model.TableName,
                        Direction = System.Data.ParameterDirection.Input
                    };
                    param[1] = new MySqlParameter()
                    {
                        ParameterName = "@database",
                        Value = tqqDbEntity2.Database,
                        Direction = System.Data.ParameterDirection.Input
                    };
                    param[2] = new MySqlParameter()
                    {
                        ParameterName = "@UserId",
                        Value = userId,
                        Direction = System.Data.ParameterDirection.Input
                    };
                    // IsRightTable is passed to the procedure unchanged, so its output can differ
                    // for the left and right side of a join.
                    param[3] = new MySqlParameter()
                    {
                        ParameterName = "@IsRightTable",
                        Value = model.IsRightTable,
                        Direction = System.Data.ParameterDirection.Input
                    };
                    var sqlResult = _executor.ExecuteStoredProcedure<GetColumnForTableDefineOnClauseViewModel>(procName, param);

                    returnModel.Columns = sqlResult;
                    // ItemIndex is echoed so the caller can match this column list to the join row
                    // that requested it.
                    returnModel.ItemIndex = model.ItemIndex;
                }

                return returnModel;
            }
        }
        /// <summary>
        /// Finds foreign-key relationships between a target table and the already chosen relating
        /// tables through pQQSearchingFKRelationShip, returning them with the caller's TableIndex.
        /// </summary>
        private GetOnClauseRelationshipsViewModel GetOnClausesForTableMySQL(GetOnClauseBindingModel model, string userId)
        {
            using (var context = _mySQLEQQDbContext.Create())
            {
                var returnModel = new GetOnClauseRelationshipsViewModel();
                var user = context.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null) throw new Exception("User Id is not found or inactive.");

                // Check if user has access on particular database
                this.EnsureDatabaseAssignment(userId, model.DatabaseId);

                var tqqDbEntity = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqDbEntity == null) throw new Exception("Database Id is not found or inactive.");

                var tqqDbEntity2 = context.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (tqqDbEntity2 != null)
                {
                    // With null or empty RelatingTables, the procedure is skipped and OnClauses
                    // stays unset, while TableIndex is still returned.
                    if (!string.IsNullOrEmpty(model.RelatingTables))
                    {
                        // Relating tables and their aliases are each passed as a single string;
                        // how they are split is up to the procedure.
                        var procName = "call pQQSearchingFKRelationShip (@databaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases);";
                        var param = new MySqlParameter[5];
                        param[0] = new MySqlParameter()
                        {
                            ParameterName = "@databaseName",
                            Value = tqqDbEntity2.Database,
                            Direction = System.Data.ParameterDirection.Input
                        };
                        param[1] = new MySqlParameter()
                        {
                            ParameterName = "@targetTable",
                            Value = model.TargetTable,
                            Direction = System.Data.ParameterDirection.Input
                        };
                        param[2] = new MySqlParameter()
                        {
                            ParameterName = "@targetAlias",
                            Value = model.TargetAlias,
                            Direction = System.Data.ParameterDirection.Input
                        };
                        param[3] = new MySqlParameter()
                        {
                            ParameterName = "@relatingTables",
                            Value = model.RelatingTables,
                            Direction = System.Data.ParameterDirection.Input
                        };
                        param[4] = new MySqlParameter()
                        {
                            ParameterName = "@relatingAliases",
                            Value = model.RelatingAliases,
                            Direction = System.Data.ParameterDirection.Input
                        };

                        // Each result row is mapped to GetOnClauseRelationshipViewModel and the
                        // whole set becomes OnClauses.
                        var sqlResult = _executor.ExecuteStoredProcedure<GetOnClauseRelationshipViewModel>(procName, param);

                        returnModel.OnClauses = sqlResult;
                    }

                    // TableIndex lets the caller place the returned ON clauses on the right table
                    // even when none were found.
                    returnModel.TableIndex = model.TableIndex;
                }

                return returnModel;

            }
        }
    }
}
