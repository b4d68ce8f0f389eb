/*
 * Replaces the stored sort-by entries of a saved query and returns the refreshed sort list along
 * with the query's status description. The method checks the user, the database and the source
 * view's status, then maps the binding model onto the query row and sets its status from whether
 * any columns are selected. If the sort list passes ValidateSortByList, the old sort rows are
 * deleted and the new ones are inserted, numbered from 1. One SaveChanges call writes everything
 * before the query is reloaded with its child collections and mapped for the result.
 */
using AutoMapper.Configuration;
using System.Data;
using System;
using System.Linq;
using WelveRio.Models.DataControllerModels;
using System.Data.Entity;
using System.Web.Configuration;
using WelveRio.Models.ModelContexts.MySQLContext;
using System.Data.Entity.Infrastructure;
using AutoMapper;
using WelveRio.Models.IRepository;
using WelveRio.Helpers;
using System.Transactions;
using WelveRio.Models.Repository;

namespace WelveRio.Models.Repository
{
    public partial class ManageQueryRepositoryMySQL : ManageQueryRepositoryBase
    {
        #region Update Sortby
        /// <summary>
        /// Any failed lookup throws a plain Exception with a message. The returned sort entries are
        /// ordered by CreatorSeq, and their OrderIndex runs from 1 to the list count.
        /// </summary>
        private UpdateQuerySortsByListViewModel UpdateSortByListMySQL(UpdateCreatedQueryBindingModel model, string userId)
        {
            using (MySQLEQQueryEntities ctx = _mySQLEQQDbContext.Create())
            {
                // The user must exist and have LockoutEnabled set to false. Its UserName becomes
                // ChangedBy on the query row.
                var tqqaspnetuser = ctx.tqqaspnetusers.Where(s => s.Id == userId && s.LockoutEnabled == false).FirstOrDefault();
                if (tqqaspnetuser == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }

                // The database is checked twice: once through the utility wrapper for this user,
                // and once here as an active row in the context.
                if (!_utilityWrapper.VerifyUserDatabase(model.DatabaseId, userId))
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var tqqdatabase = ctx.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (tqqdatabase == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                // updatedObj is a new object mapped from the model, not a loaded row. Because it
                // is later attached as Modified, its mapped values overwrite the stored columns.
                var updatedObj = Mapper.Map<tqqsqlexec>(model);
                var queryObj = ctx.tqqsqlexecs.Where(s => s.SQLExecId == updatedObj.SQLExecId);
                if (queryObj == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                // The active-status check runs only when a view named FromObjectName exists and an
                // Active status row is found. Otherwise the update continues.
                var sqlView = ctx.tqqsqlviews.Where(a => a.SQLName.Equals(updatedObj.FromObjectName)).FirstOrDefault();
                if (sqlView != null)
                {
                    var statusActive = WelveRio.Helpers.Utility.GetEnumDescription(Helpers.Constants.Status.Active);
                    var statusActiveInDb = ctx.tqqstatus.Where(a => a.StatusDescription.Equals(statusActive)).FirstOrDefault();

                    if (statusActiveInDb != null)
                    {
                        var statusActiveId = statusActiveInDb.StatusId;

                        if (sqlView.StatusId != statusActiveId)
                        {
                            throw new Exception("View To Use is not active.");
                        }
                    }
                }


                var sqlAllSavedStatusStr = WelveRio.Helpers.Utility.GetEnumDescription(Helpers.Constants.Status.AllSaved);
                var sqlAllSavedStatusInDb = ctx.tqqstatus.Where(a => a.StatusDescription == sqlAllSavedStatusStr).FirstOrDefault();
                // QuerySelectedColumnsList must not be null. With one or more selected columns the
                // status becomes AllSaved, and with none it becomes InProcess. If that status row
                // is missing, StatusId keeps the mapped value.
                if (model.QuerySelectedColumnsList.Count > 0)
                {
                    if (sqlAllSavedStatusInDb != null)
                    {
                        updatedObj.StatusId = sqlAllSavedStatusInDb.StatusId;
                    }
                }
                else
                {
                    var sqlInProcessStatusStr = WelveRio.Helpers.Utility.GetEnumDescription(Helpers.Constants.Status.InProcess);
                    var sqlInProcessStatusInDb = ctx.tqqstatus.Where(a => a.StatusDescription == sqlInProcessStatusStr).FirstOrDefault();

                    if (sqlInProcessStatusInDb != null)
                    {
                        updatedObj.StatusId = sqlInProcessStatusInDb.StatusId;
                    }
                }

                updatedObj.ChangedBy = tqqaspnetuser.UserName;
                updatedObj.DateLastChanged = DateTime.Now;

                // Attaching the object and marking it Modified makes SaveChanges issue an update
                // for this row without first reading it.
                ctx.tqqsqlexecs.Attach(updatedObj);
                ctx.Entry(updatedObj).State = System.Data.Entity.EntityState.Modified;

                var signedUser = ctx.tqqaspnetusers.Where(a => a.Id == userId).FirstOrDefault();

                // If validation fails, the existing sort rows stay as they are, but the query row
                // update is still saved below.
                if (ValidateSortByList(model.QuerySortsByList, model.QuerySelectedColumnsList))
                {
                    var tqqsqlcreatorsortbyList = ctx.tqqsqlcreatorsortbies.Where(s => s.SQLExecId == model.SQLExecId).ToList();
                    ctx.tqqsqlcreatorsortbies.RemoveRange(tqqsqlcreatorsortbyList);

                    // Sequence numbers follow the order of the incoming list. For example, three
                    // entries get CreatorSeq 1, 2 and 3.
                    int creatorSeq = 1;
                    foreach (var param in model.QuerySortsByList)
                    {
                        var newInsert = Mapper.Map<tqqsqlcreatorsortby>(param);
                        newInsert.CreatorSeq = creatorSeq;
                        newInsert.SQLExecId = model.SQLExecId;
                        newInsert.DateLastChanged = DateTime.Now;
                        newInsert.DateCreated = DateTime.Now;
                        newInsert.CreatedBy = signedUser.UserName;
                        newInsert.ChangedBy = signedUser.UserName;

                        ctx.tqqsqlcreatorsortbies.Add(newInsert);
                        creatorSeq++;
                    }
                }
                // The query update, the removed sort rows and the inserted sort rows are all
                // written by this single call.
                ctx.SaveChanges();

                // The query is reloaded with its related collections so the mapped view model
                // reflects what was just saved.
                var queryObjAct = ctx.tqqsqlexecs.Include("tqqsqlcreatorcolumns")
                                                .Include("tqqsqlcreatorparams")
                                                .Include("tqqsqlcreatorsortbies")
                                                .Include("tqqsqlcreatorstaticwheres")
                                                .Include("tqqsqlexecparams")
                                                .Where(s => s.SQLExecId == model.SQLExecId).FirstOrDefault();
                if (queryObjAct == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "Query"));
                }

                var t = Mapper.Map<GetCreatedQueryDetailViewModel>(queryObjAct);
                t.QuerySortsByList = t.QuerySortsByList.OrderBy(s => s.CreatorSeq).ToList();
                for (int i = 0; i < t.QuerySortsByList.Count; i++)
                {
                    // OrderIndex is reassigned after sorting, so it is contiguous even if stored
                    // CreatorSeq values have gaps.
                    t.QuerySortsByList[i].OrderIndex = i + 1;
                }

                var reVal = new UpdateQuerySortsByListViewModel();
                reVal.QuerySortsByList = t.QuerySortsByList;
                // The status text is read through the reloaded entity's tqqstatu navigation
                // property.
                reVal.QueryStatus = queryObjAct.tqqstatu.StatusDescription;

                return reVal;

            }
        }
        #endregion
    }
}
