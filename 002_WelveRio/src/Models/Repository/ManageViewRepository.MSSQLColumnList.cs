/*
 * Updates the selected-column list of a saved SQL Server view definition and returns the refreshed
 * columns with their table aliases, column names and the view's status. UpdateColumnListMSSQL uses
 * one context for the whole call. It checks the user and database, maps the incoming model onto a
 * view entity marked modified, then adds, updates or removes column rows to match the model before
 * one SaveChanges. It then reloads the view with its related collections, maps it through
 * AutoMapper, and fills display fields for each column.
 */
using WelveRio.Models.IRepository;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Models.DataControllerModels;
using AutoMapper;
using System.Data.Entity;
using WelveRio.Helpers;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
        /// <summary>
        /// Throws a plain Exception when the user is missing or locked out, when the database is
        /// missing or inactive, or when the view cannot be reloaded at the end.
        /// </summary>
        internal UpdateViewColumnsListViewModel UpdateColumnListMSSQL(UpdateCreatedViewBindingModel model, string userId)
        {
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {
                var user = context.tQQAspNetUsers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (user == null)
                    throw new Exception("User Id is not found or inactive.");

                var database = context.tQQDatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (database == null)
                    throw new Exception("Database Id is not found or inactive.");

                var updatedObj = Mapper.Map<tQQSQLView>(model);
                var viewObj = context.tQQSQLViews.Where(s => s.SQLViewId == updatedObj.SQLViewId);
                if (viewObj == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                // Status becomes AllSaved only when both controlling tables and selected columns
                // are non-empty, and InProcess otherwise. The status row is found by matching its
                // description to the enum's description; if no row matches, StatusId keeps the
                // value mapped from the model.
                if (model.ViewControllingTableList.Count > 0 && model.ViewSelectedColumnsList.Count > 0)
                {
                    string modStt = Utility.GetEnumDescription(Constants.Status.AllSaved);
                    var modifiedStt = context.tQQStatus.Where(a => a.StatusDescription == modStt).FirstOrDefault();
                    if (modifiedStt != null)
                    {
                        updatedObj.StatusId = modifiedStt.StatusId;
                    }
                }
                else
                {
                    string compStt = Utility.GetEnumDescription(Constants.Status.InProcess);
                    var completeStt = context.tQQStatus.Where(a => a.StatusDescription == compStt).FirstOrDefault();
                    if (completeStt != null)
                    {
                        updatedObj.StatusId = completeStt.StatusId;
                    }
                }
                updatedObj.ChangedBy = user.UserName;
                updatedObj.DateLastChanged = DateTime.Now;
                // The view row is not loaded first. Marking the attached entity Modified writes
                // every mapped property, so any field the mapping leaves at its default is stored
                // as that default.
                context.tQQSQLViews.Attach(updatedObj);
                context.Entry(updatedObj).State = EntityState.Modified;

                // Collects the ids of existing columns that the model keeps; stored columns of
                // this view missing from it are deleted below.
                List<int> updatedColumnIDs = new List<int>();
                var objUser = context.tQQAspNetUsers.Where(a => a.Id == userId).FirstOrDefault();
                // When validation fails, nothing is saved, including the view changes attached
                // above. The method still returns the columns as currently stored.
                if (ValidateColumnList(model.ViewSelectedColumnsList))
                {
                    foreach (var viewColumn in model.ViewSelectedColumnsList)
                    {
                        var viewColumnInfo = Mapper.Map<tQQSQLViewColumn>(viewColumn);
                        // Id 0 marks a new column, which gets both created and changed stamps.
                        // Zero foreign keys become null so the row carries no link instead of a
                        // link to id 0.
                        if (viewColumnInfo.SQLViewColumnId == 0)
                        {
                            viewColumnInfo.SQLViewTableId = viewColumnInfo.SQLViewTableId == 0 ? null : viewColumnInfo.SQLViewTableId;
                            viewColumnInfo.TableColumnId = viewColumnInfo.TableColumnId == 0 ? null : viewColumnInfo.TableColumnId;
                            viewColumnInfo.DateLastChanged = DateTime.Now;
                            viewColumnInfo.DateCreated = DateTime.Now;
                            viewColumnInfo.CreatedBy = objUser.UserName;
                            viewColumnInfo.ChangedBy = objUser.UserName;
                            context.tQQSQLViewColumns.Add(viewColumnInfo);
                        }
                        else
                        {
                            viewColumnInfo.SQLViewTableId = viewColumnInfo.SQLViewTableId == 0 ? null : viewColumnInfo.SQLViewTableId;
                            viewColumnInfo.TableColumnId = viewColumnInfo.TableColumnId == 0 ? null : viewColumnInfo.TableColumnId;
                            viewColumnInfo.DateLastChanged = DateTime.Now;
                            viewColumnInfo.ChangedBy = objUser.UserName;
                            updatedColumnIDs.Add(viewColumnInfo.SQLViewColumnId);
                            context.tQQSQLViewColumns.Attach(viewColumnInfo);
                            context.Entry(viewColumnInfo).State = EntityState.Modified;
                            // CreatedBy and DateCreated are excluded from the update so the stored
                            // creation stamps are kept whatever the mapped model holds.
                            context.Entry(viewColumnInfo).Property(p => p.CreatedBy).IsModified = false;
                            context.Entry(viewColumnInfo).Property(p => p.DateCreated).IsModified = false;
                        }
                    }

                    // Example: stored columns 5, 6 and 7, and a model with 5, 7 and one new
                    // column, give updatedColumnIDs {5, 7}, so column 6 is removed. New columns
                    // are not saved yet, so this query does not see them.
                    var deletedColumns = context.tQQSQLViewColumns.Where(s => s.SQLViewId == model.SQLViewId && !updatedColumnIDs.Contains(s.SQLViewColumnId)).ToList();
                    context.tQQSQLViewColumns.RemoveRange(deletedColumns);
                    context.SaveChanges();
                }
                // Include takes navigation names as strings, so a renamed relation shows up only
                // at run time.
                var viewDetail = context.tQQSQLViews.Include("tQQSQLViewColumns").Include("tQQSQLViewConditions")
                    .Include("tQQSQLViewJoinColumns").Include("tQQSQLViewTables").Where(s => s.SQLViewId == model.SQLViewId).FirstOrDefault();
                if (viewDetail == null)
                    throw new Exception(string.Format("{0} is not found.", "View"));

                var tempViewModel = Mapper.Map<GetCreatedViewDetailViewModel>(viewDetail);
                // Each column costs two extra queries, one for its table alias and one for its
                // name and data type. A column whose ids match no row keeps the values from the
                // mapping.
                for (int i = 0; i < tempViewModel.ViewSelectedColumnsList.Count; i++)
                {
                    var viewTableId = tempViewModel.ViewSelectedColumnsList[i].SQLViewTableId;
                    var viewTableInfo = context.tQQSQLViewTables.Where(s => s.SQLViewTableId == viewTableId).FirstOrDefault();
                    if (viewTableInfo != null)
                    {
                        tempViewModel.ViewSelectedColumnsList[i].TableAlias = viewTableInfo.TableAlias;
                    }
                    var columnId = tempViewModel.ViewSelectedColumnsList[i].TableColumnId;
                    var columnName = context.tQQTableColumns.Where(s => s.TableColumnId == columnId).FirstOrDefault();
                    if (columnName != null)
                    {
                        tempViewModel.ViewSelectedColumnsList[i].ColumnName = columnName.ColumnName;
                        tempViewModel.ViewSelectedColumnsList[i].IsDataType = columnName.ISDataType;
                    }
                }
                // ViewStatus is read from the view's tQQStatu navigation while the context is
                // still open.
                var result = new UpdateViewColumnsListViewModel()
                {
                    ViewSelectedColumnsList = tempViewModel.ViewSelectedColumnsList,
                    ViewStatus = viewDetail.tQQStatu.StatusDescription
                };

                return result;
            }
        }
    }
}
