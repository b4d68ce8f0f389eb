/*
 * Implements view management against a SQL Server metadata store: updating and creating a saved
 * view's basic information, listing a table's columns for building a join ON clause, finding
 * relationships between tables, and loading an imported view's details. Each method opens its own
 * context from _sQLServerPELRIMEXDbContext and disposes it on return. Before doing any work, each
 * runs the same gate: the user must exist with LockoutEnabled false, EnsureDatabaseAssignment is
 * called for that user and database, and the database must be active. Column and relationship
 * lookups call stored procedures through _executor, and AutoMapper converts between binding
 * models, entities and view models.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMSSQL :  ManageViewRepositoryBase
    {
        /// <summary>
        /// Maps the binding model onto a detached tQQSQLView, attaches it as Modified and saves it.
        /// Mapped columns are therefore written from the model as sent, not merged with the stored
        /// row. Returns whether anything was saved and the view's status text.
        /// </summary>
        private UpdateBasicInformationViewModel UpdateBasicInformationMSSQL(UpdateCreatedViewBindingModel model, String userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                // Only an account whose LockoutEnabled flag is false passes; any other user id is
                // rejected before the database is checked.
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);
                // An id that exists but has IsActive false gets the same message as an id that
                // does not exist.
                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var updatedObj = Mapper.Map<WelveRio.Models.ModelContexts.SQLServerContext.tQQSQLView>(model);
                var matchingViews = context.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (matchingViews == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                // The uniqueness check excludes the view's own id, so saving a view under its
                // current name passes, while any other view with the same SQLName blocks the
                // update.
                var check = context.tQQSQLViews.Where(a => a.SQLName == updatedObj.SQLName && a.SQLViewId != updatedObj.SQLViewId).FirstOrDefault();
                if (check != null)
                {
                    throw new Exception("View name is in used.");
                }

                // ChangedBy takes the user name; if no user matches, it keeps whatever the mapper
                // produced.
                var updateUser = context.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                if (updateUser != null)
                {
                    updatedObj.ChangedBy = updateUser.UserName;
                }

                updatedObj.DateLastChanged = DateTime.Now;

                // The status becomes AllSaved only when both the controlling-table list and the
                // selected-column list have at least one entry, and InProcess otherwise. For
                // example, 2 tables and 0 columns gives InProcess.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    // Statuses are looked up by the enum's description text; if no status row
                    // matches, StatusId keeps the mapped value.
                    var sttStr = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var st = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if(st != null)
                    {
                        updatedObj.StatusId = st.StatusId;
                    }
                }
                else
                {
                    var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var st = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                    if (st != null)
                    {
                        updatedObj.StatusId = st.StatusId;
                    }
                }

                // Attaching and then marking the entity Modified makes SaveChanges issue an update
                // keyed by SQLViewId without loading the row first.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                var reVal = new UpdateBasicInformationViewModel();
                // IsSuccess is true when SaveChanges reports at least one affected entry.
                reVal.IsSuccess = context.SaveChanges() > 0;
                reVal.ViewStatus = updatedObj.tQQStatu.StatusDescription;
                return reVal;
            }
        }

        /// <summary>
        /// Inserts a new view inside an explicit transaction and returns its SQLViewId. Any
        /// exception in the try block rolls the transaction back and is rethrown to the caller.
        /// When IsUnionAll is set, UnionAllAnyViewMSSQL receives the entity before it is added, and
        /// IsCreatedView is stored as the inverse of IsUnionAll.
        /// </summary>
        private AddCreatedViewViewModel CreateBasicInformationMSSQL(AddCreatedViewBindingModel model, String userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                using (var dbContextTransaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        var user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                        if (user == null)
                        {
                            throw new Exception("User Id is not found or inactive.");
                        }

                        EnsureDatabaseAssignment(userId, model.DatabaseId);
                        var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                        if (database == null)
                        {
                            throw new Exception("Database Id is not found or inactive.");
                        }

                        var newObj = Mapper.Map<WelveRio.Models.ModelContexts.SQLServerContext.tQQSQLView>(model);
                        // Unlike the update path, any existing view with this SQLName blocks
                        // creation, because there is no own id to exclude.
                        var check = context.tQQSQLViews.Where(a => a.SQLName == model.SQLName).FirstOrDefault();
                        if (check != null)
                        {
                            throw new Exception("View name is in used.");
                        }

                        // A new view starts as InProcess, provided a status row with that
                        // description exists.
                        var sttStr = Utility.GetEnumDescription(Constants.Status.InProcess);
                        var st = context.tQQStatus.Where(a => a.StatusDescription == sttStr).FirstOrDefault();
                        if (st != null)
                        {
                            newObj.StatusId = st.StatusId;
                        }

                        // Both CreatedBy and ChangedBy take the creating user's name, so a fresh
                        // view shows the same person in both.
                        var createUser = context.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                        if (createUser != null)
                        {
                            newObj.CreatedBy = createUser.UserName;
                            newObj.ChangedBy = createUser.UserName;
                        }

                        newObj.DateCreated = DateTime.Now;
                        newObj.DateLastChanged = DateTime.Now;
                        // Example: IsUnionAll true stores IsCreatedView false, and IsUnionAll
                        // false stores true.
                        newObj.IsCreatedView = !model.IsUnionAll;

                        // The database's server instance, catalog and schema are copied onto the
                        // view, so the saved view records where its source lives.
                        var db = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                        if (db != null)
                        {
                            newObj.SourceServerName = db.ServerInstance;
                            newObj.SQLCatalog = db.Database;
                            newObj.SQLSchema = db.Schema;
                        }
                        if(model.IsUnionAll == true)
                        {
                            // newObj has not yet been added or saved when it is passed here, and
                            // the returned model is not used afterwards.
                            UnionAllAnyViewModel reValUnionAll = UnionAllAnyViewMSSQL(newObj, model.ViewsUnionAll, model.UnionType, userId);
                        }

                        context.tQQSQLViews.Add(newObj);
                        // After SaveChanges, newObj.SQLViewId is read for the result; the commit
                        // makes the insert permanent.
                        context.SaveChanges();
                        dbContextTransaction.Commit();
                        var reVal = new AddCreatedViewViewModel();
                        reVal.SQLViewId = newObj.SQLViewId;
                        return reVal;
                    }
                    catch (Exception)
                    {
                        // Rolling back undoes what this transaction wrote before the failure; the
                        // bare throw keeps the original exception and stack trace.
                        dbContextTransaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Lists one table's columns for an ON clause by calling pQQGetTableInformation with the
        /// table name, the database record's Database value, the user id and the IsRightTable flag.
        /// ItemIndex is copied back unchanged into the result.
        /// </summary>
        private GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClauseMSSQL(GetColumnForTableDefineOnClauseBindingModel model, String userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var reVal = new GetColumnsForTableDefineOnClauseViewModel();

                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);
                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // This repeats the lookup without the IsActive filter and finds the same row
                // already confirmed above. If it were null, Columns and ItemIndex would keep their
                // defaults.
                var db = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (db != null)
                {
                    // The command text holds only the procedure name and placeholders; the table
                    // name and the other inputs are passed as SqlParameter values rather than
                    // being spliced into the SQL.
                    var query = @"pQQGetTableInformation @TableName, @database, @UserId, @IsRightTable";
                    var param = new SqlParameter[]
                    {
                        new SqlParameter()
                        {
                            ParameterName = "@TableName",
                            Value = model.TableName,
                            Direction = ParameterDirection.Input,
                        },
                        new SqlParameter()
                        {
                            ParameterName = "@database",
                            Value = db.Database,
                            Direction = ParameterDirection.Input,
                        },
                        new SqlParameter()
                        {
                            ParameterName = "@UserId",
                            Value = userId,
                            Direction = ParameterDirection.Input,
                        },
                         new SqlParameter()
                        {
                            ParameterName = "@IsRightTable",
                            Value = model.IsRightTable,
                            Direction = ParameterDirection.Input,
                        },
                    };
                    // Each row the procedure returns becomes one
                    // GetColumnForTableDefineOnClauseViewModel in Columns.
                    var columns = _executor.ExecuteStoredProcedure<GetColumnForTableDefineOnClauseViewModel>(query, param);
                    reVal.Columns = columns;
                    reVal.ItemIndex = model.ItemIndex;
                }

                return reVal;
            }

        }

        /// <summary>
        /// Looks up relationships between a target table and the tables already in the query
        /// through pQQSearchingFKRelationShip. TableIndex is copied back whether or not the
        /// procedure runs.
        /// </summary>
        private GetOnClauseRelationshipsViewModel GetOnClausesForTableMSSQL(GetOnClauseBindingModel model, String userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var reVal = new GetOnClauseRelationshipsViewModel();

                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);
                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var db = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId).FirstOrDefault();
                if (db != null)
                {
                    // When RelatingTables is null or empty, the procedure is skipped and OnClauses
                    // keeps its default, but the result still carries TableIndex.
                    if(string.IsNullOrEmpty(model.RelatingTables) == false)
                    {
                        // The target table and alias, plus the relating tables and aliases as
                        // single values, are passed as parameters, and each returned row maps to
                        // one GetOnClauseRelationshipViewModel.
                        var query = @"pQQSearchingFKRelationShip @Database, @targetTable, @targetAlias, @relatingTables, @relatingAliases";
                        var param = new SqlParameter[]
                        {
                            new SqlParameter()
                            {
                                ParameterName = "@Database",
                                Value = db.Database,
                                Direction = ParameterDirection.Input,
                            },
                            new SqlParameter()
                            {
                                ParameterName = "@targetTable",
                                Value = model.TargetTable,
                                Direction = ParameterDirection.Input,
                            },
                            new SqlParameter()
                            {
                                ParameterName = "@targetAlias",
                                Value = model.TargetAlias,
                                Direction = ParameterDirection.Input,
                            },
                             new SqlParameter()
                            {
                                ParameterName = "@relatingTables",
                                Value = model.RelatingTables,
                                Direction = ParameterDirection.Input,
                            },
                              new SqlParameter()
                            {
                                ParameterName = "@relatingAliases",
                                Value = model.RelatingAliases,
                                Direction = ParameterDirection.Input,
                            },
                        };
                        var relationships = _executor.ExecuteStoredProcedure<GetOnClauseRelationshipViewModel>(query, param);
                        reVal.OnClauses = relationships;
                    }
                    reVal.TableIndex = model.TableIndex;
                }

                return reVal;
            }

        }

        /// <summary>
        /// Loads a saved view by id and adds its status text. It also collects every tQQSQLExecs
        /// row whose FromObjectName equals the view's SQLName, and gives each of those its own
        /// status text. The status lookups run one query per listed item.
        /// </summary>
        private GetImportedViewDetailViewModel GetDetailImportedViewMSSQL(int id, CommonPELRIMEXRequestModel model, String userId)
        {
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                EnsureDatabaseAssignment(userId, model.DatabaseId);
                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive == true).FirstOrDefault();
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // The view is found by id alone; model.DatabaseId is used only for the gate above.
                var view = context.tQQSQLViews.Where(s => s.SQLViewId == id).FirstOrDefault();
                if (view == null)
                {
                    throw new Exception(String.Format("{0} is not found.", "View"));
                }

                var reVal = Mapper.Map<GetImportedViewDetailViewModel>(view);
                // FirstOrDefault leaves Status null when no status row has this StatusId.
                reVal.Status = (from a in context.tQQStatus where a.StatusId == reVal.StatusId select a.StatusDescription).FirstOrDefault();
                // AsEnumerable ends the database query here, so the Mapper call in the following
                // Select runs in memory rather than being translated to SQL.
                var queries = context.tQQSQLExecs.Where(a => a.FromObjectName.Equals(reVal.SQLName)).AsEnumerable();
                reVal.QueryUsingViewList = queries.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();
                foreach (var item in reVal.QueryUsingViewList)
                {
                    // The status is filled per item after mapping, and stays null when no status
                    // row matches.
                    item.Status = (from a in context.tQQStatus where a.StatusId == item.StatusId select a.StatusDescription).FirstOrDefault();
                }
                return reVal;
            }
        }
    }
}
