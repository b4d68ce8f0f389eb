/*
 * Builds the detail model for one imported SQL view. It checks that the user exists with lockout
 * off and that the requested database is active, then loads the view by id. It maps the view and
 * fills its status text. It also attaches every SQL execution whose FromObjectName equals the
 * view's SQLName, each with its own status text.
 */
using AutoMapper;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using System;
using System.Data.Entity.Core.Common.CommandTrees;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Linq.Dynamic.Core;
using System.Data.Entity.SqlServer;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepositoryMySQL : ManageViewRepositoryBase
    {
        private GetImportedViewDetailViewModel GetDetailImportedViewMySQL(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            using (var db = _mySQLEQQDbContext.Create())
            {
                // A user whose LockoutEnabled flag is true is rejected the same as a missing user.
                var userStatus = db.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
                if (userStatus == null)
                {
                    throw new Exception("User Id is not found or inactive.");
                }
                EnsureDatabaseAssignment(userId, model.DatabaseId);
                var databaseStatus = db.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
                if (databaseStatus == null)
                {
                    throw new Exception("Database Id is not found or inactive.");
                }

                var rs = db.tqqsqlviews.Where(s => s.SQLViewId == id).FirstOrDefault();

                if (rs == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "View"));
                }
                var result = Mapper.Map<GetImportedViewDetailViewModel>(rs);

                // FirstOrDefault leaves Status null when no status row matches StatusId.
                result.Status = db.tqqstatus.Where(a => a.StatusId == result.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

                // AsEnumerable makes the mapping below run in memory. The query only executes at
                // ToList, so it must stay inside the using block that owns the context.
                var queryUsingViewRaw = db.tqqsqlexecs.Where(a => a.FromObjectName.Equals(result.SQLName)).AsEnumerable();
                result.QueryUsingViewList = queryUsingViewRaw.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();
                // This issues one status lookup per execution row.
                foreach (var item in result.QueryUsingViewList)
                {
                    item.Status = db.tqqstatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
                }
                return result;
            }
        }
    }
}
