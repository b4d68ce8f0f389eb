/*
 * Creates and updates the basic record of a saved view in the MySQL query store, and runs two
 * stored procedures that return a table's columns and the candidate join conditions for a table.
 * Every method opens its own MySQLEQQueryEntities context, first requires a user with the given Id
 * whose LockoutEnabled is false and an active tqqdatabases row, and only then reads or writes. The
 * create and update paths map binding models to tqqsqlview through the static AutoMapper Mapper,
 * so a map from each binding model must be configured before they run. Status rows are found by
 * comparing their description with Utility.GetEnumDescription of a Constants.Status value.
 */
using AutoMapper;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.DataControllerModels;
using System;
using System.Linq;
using WelveRio.Helpers;
using System.Data.Entity;
using MySql.Data.MySqlClient;
using System.Data;
using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository: IManageViewRepository
    {
        /// <summary>
        /// Validates the request, maps the model into a new detached entity, and confirms a view
        /// with that SQLViewId exists and that no other view uses the name. It then stamps the
        /// change fields and picks a status, saves the whole entity, and returns whether any row
        /// changed along with the status description.
        /// </summary>
        private UpdateBasicInformationViewModel UpdateBasicInformationMySQL(UpdateCreatedViewBindingModel model, string userId)
        {
            // The context is disposed at the end of the block, so every query, the save and the
            // status read below must stay inside it.
            using (var ctx = new MySQLEQQueryEntities())
            {
                //Validate SQLName length
                if (model.SQLName.Length > 64)
                {
                    // The 64-character check runs before any query, so an over-long name fails
                    // without touching the database. A null SQLName throws a
                    // NullReferenceException here instead.
                    throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                }

                // The user must exist and have LockoutEnabled false. The lookup at 55 reuses this
                // Id.
                var user = ctx.tqqaspnetusers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var database = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                
                var updatedObj = Mapper.Map<tqqsqlview>(model);
                // Any() only sends an existence query and loads no entity into the context, so the
                // Attach at 85 does not meet an already tracked entity with the same key.
                var viewObj = ctx.tqqsqlviews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (!viewObj.Any())
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }


                // Excludes the view itself, so saving view 7 again as "Sales" passes, while taking
                // a name already used by view 9 throws.
                var viewDuplicate = ctx.tqqsqlviews.FirstOrDefault(a => a.SQLName == updatedObj.SQLName && a.SQLViewId != updatedObj.SQLViewId);
                if (viewDuplicate != null)
                {
                    throw new Exception(string.Format("View name is in used."));
                }


                // Same Id as the check at 27, so ChangedBy takes that user's UserName.
                var changedUser = ctx.tqqaspnetusers.FirstOrDefault(a => a.Id == userId);
                if (changedUser != null)
                {
                    updatedObj.ChangedBy = changedUser.UserName;
                }
                updatedObj.DateLastChanged = DateTime.Now;

                UpdateBasicInformationViewModel updateBasicInformationViewModel;
                //Update Completed Status if view saving has column(s)
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    // Both lists must be non-empty. With 2 controlling tables and 0 selected
                    // columns the else branch sets InProcess. If no status row matches, StatusId
                    // keeps the value mapped from the model. A null list throws at Count.
                    string statusDescription = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var status = ctx.tqqstatus.FirstOrDefault(a => a.StatusDescription ==  statusDescription);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }
                else
                {
                    //if there is no column, it usually will return error
                    //We still need to update default statis is progress
                    string statusDescription = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var status = ctx.tqqstatus.FirstOrDefault(a => a.StatusDescription == statusDescription);
                    if (status != null)
                    {
                        updatedObj.StatusId = status.StatusId;
                    }
                }

                // Attach plus the Modified state makes SaveChanges write every scalar property of
                // updatedObj. The row therefore takes the mapped values wholesale rather than
                // merging them with what is stored.
                ctx.tqqsqlviews.Attach(updatedObj);
                ctx.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                updateBasicInformationViewModel = new UpdateBasicInformationViewModel();
                // False when SaveChanges reports zero affected rows. Failures raise exceptions
                // rather than returning false.
                updateBasicInformationViewModel.IsSuccess = ctx.SaveChanges() > 0;
                // Reads the status through the entity's navigation property while the context is
                // still open, after the save has stored StatusId.
                updateBasicInformationViewModel.ViewStatus = updatedObj.tqqstatu.StatusDescription;

                return updateBasicInformationViewModel;
            }
        }


        /// <summary>
        /// Validates the request, rejects a name any existing view already uses, then fills the
        /// audit, status and source-database fields and inserts the entity. It returns only the new
        /// SQLViewId.
        /// </summary>
        private AddCreatedViewViewModel CreateBasicInformationMySQL(AddCreatedViewBindingModel model, string userId)
        {
            using (var ctx = new MySQLEQQueryEntities())
            {
                //Validate SQLName length
                if (model.SQLName.Length > 64)
                {
                    throw new Exception(string.Format("Technical name of this view exceeds limit length {0}. Please shorten your view name.", 64));
                }

                var user = ctx.tqqaspnetusers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                var database = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }


                var sqlView = Mapper.Map<tqqsqlview>(model);
                // No self-exclusion is needed because the view does not exist yet, so any existing
                // view with the same SQLName blocks creation.
                var viewDuplicate = ctx.tqqsqlviews.FirstOrDefault(a => a.SQLName == model.SQLName);
                if (viewDuplicate != null)
                {
                    throw new Exception(string.Format("View name is in used."));
                }

                string statusDescription = Utility.GetEnumDescription(Constants.Status.InProcess);
                // New views start as InProcess when that status row exists. Otherwise StatusId
                // stays as mapped.
                var status = ctx.tqqstatus.FirstOrDefault(a => a.StatusDescription == statusDescription);
                if (status != null)
                {
                    sqlView.StatusId = status.StatusId;
                }



                var createdUser = ctx.tqqaspnetusers.FirstOrDefault(a => a.Id == userId);
                if (createdUser != null)
                {
                    sqlView.CreatedBy = createdUser.UserName;
                    sqlView.ChangedBy = createdUser.UserName;
                }
                // Created and last-changed times share one DateTime.Now value, so a new view shows
                // them as equal.
                sqlView.DateCreated = sqlView.DateLastChanged = DateTime.Now;
                sqlView.IsCreatedView = true;

                //Get Database information
                var db = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);
                // Same DatabaseId that passed the active check at 113, so the view records that
                // database's ServerInstance, Database and Schema as its source.
                if (db != null)
                {
                    sqlView.SourceServerName = db.ServerInstance;
                    sqlView.SQLCatalog = db.Database;
                    sqlView.SQLSchema = db.Schema;
                }

                ctx.tqqsqlviews.Add(sqlView);
                // SaveChanges runs before the output is built so that a key the database assigns
                // is read back into sqlView.SQLViewId.
                ctx.SaveChanges();

                var output = new AddCreatedViewViewModel
                {
                    SQLViewId = sqlView.SQLViewId
                };
                return output;
            }
        }

        /// <summary>
        /// Calls the procedure pQQGetTableInformation with the table name, the registered
        /// database's catalog name, the user Id and IsRightTable. It returns the rows as column
        /// entries with the request's ItemIndex copied back. If db is not found, the output returns
        /// with Columns and ItemIndex left at their defaults.
        /// </summary>
        private GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClauseMySQL(GetColumnForTableDefineOnClauseBindingModel model, string userId)
        {
            using (var ctx = new MySQLEQQueryEntities())
            {
                var output = new GetColumnsForTableDefineOnClauseViewModel();

                //validating user
                var user = ctx.tqqaspnetusers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                //validating database
                var database = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var db = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);
                if (db != null)
                {
                    // Values travel as MySqlParameter objects, not as text spliced into the call.
                    // Each ParameterName must match a placeholder here, and the placeholder order
                    // sets which procedure argument receives it.
                    string sql = "call pQQGetTableInformation (@TableName, @database, @UserId, @IsRightTable)";
                    MySqlParameter[] param = new MySqlParameter[4];
                    param[0] = new MySqlParameter();
                    param[0].ParameterName = "@TableName";
                    param[0].Value = model.TableName;
                    param[0].Direction = ParameterDirection.Input;

                    param[1] = new MySqlParameter();
                    param[1].ParameterName = "@database";
                    // Passes the catalog name stored in tqqdatabases, not the DatabaseId from the
                    // request.
                    param[1].Value = db.Database;
                    param[1].Direction = ParameterDirection.Input;

                    param[2] = new MySqlParameter();
                    param[2].ParameterName = "@UserId";
                    param[2].Value = userId;
                    param[2].Direction = ParameterDirection.Input;

                    param[3] = new MySqlParameter();
                    param[3].ParameterName = "@IsRightTable";
                    param[3].Value = model.IsRightTable;
                    param[3].Direction = ParameterDirection.Input;

                    // SqlQuery maps result columns to properties of the same name, and ToList runs
                    // the call before the context is disposed.
                    var list = ctx.Database.SqlQuery<GetColumnForTableDefineOnClauseViewModel>(sql, param).ToList();
                    output.Columns = list;
                    // The item index is copied unchanged, so the response states which requested
                    // item it answers.
                    output.ItemIndex = model.ItemIndex;
                }

                return output;
            }
        }

        /// <summary>
        /// Asks the procedure pQQSearchingFKRelationShip for join conditions between a target table
        /// and the tables it relates to, passing the catalog name, the target table and its alias,
        /// and the relating tables and their aliases.
        /// </summary>
        private GetOnClauseRelationshipsViewModel GetOnClausesForTableMySQL(GetOnClauseBindingModel model, string userId)
        {
            using (var ctx = new MySQLEQQueryEntities())
            {
                var output = new GetOnClauseRelationshipsViewModel();


                //validating user
                var user = ctx.tqqaspnetusers.FirstOrDefault(s => s.Id == userId && s.LockoutEnabled == false);
                if (user == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                //validating database
                var database = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId && s.IsActive);
                if (database == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var db = ctx.tqqdatabases.FirstOrDefault(s => s.DatabaseId == model.DatabaseId);
                if (db != null)
                {
                    // With RelatingTables null or empty the procedure is not called and OnClauses
                    // keeps its default value. TableIndex is still copied at 276.
                    if (!string.IsNullOrEmpty(model.RelatingTables))
                    {
                        string sql = @"call pQQSearchingFKRelationShip (@databaseName, @targetTable, @targetAlias, @relatingTables, @relatingAliases);";
                        MySqlParameter[] param = new MySqlParameter[5];
                        param[0] = new MySqlParameter();
                        param[0].ParameterName = "@databaseName";
                        param[0].Value = db.Database;
                        param[0].Direction = ParameterDirection.Input;

                        param[1] = new MySqlParameter();
                        param[1].ParameterName = "@targetTable";
                        param[1].Value = model.TargetTable;
                        param[1].Direction = ParameterDirection.Input;

                        param[2] = new MySqlParameter();
                        param[2].ParameterName = "@targetAlias";
                        param[2].Value = model.TargetAlias;
                        param[2].Direction = ParameterDirection.Input;

                        param[3] = new MySqlParameter();
                        param[3].ParameterName = "@relatingTables";
                        // RelatingTables and RelatingAliases are each sent as one string, so any
                        // splitting into separate names happens inside the procedure.
                        param[3].Value = model.RelatingTables;
                        param[3].Direction = ParameterDirection.Input;

                        param[4] = new MySqlParameter();
                        param[4].ParameterName = "@relatingAliases";
                        param[4].Value = model.RelatingAliases;
                        param[4].Direction = ParameterDirection.Input;


                        // ToList runs the procedure while the context is open, and each row maps
                        // by name onto GetOnClauseRelationshipViewModel.
                        var list = ctx.Database.SqlQuery<GetOnClauseRelationshipViewModel>(sql, param).ToList();
                        output.OnClauses = list;
                    }
                    output.TableIndex = model.TableIndex;
                }
                return output;
            }
        }

    }
}
