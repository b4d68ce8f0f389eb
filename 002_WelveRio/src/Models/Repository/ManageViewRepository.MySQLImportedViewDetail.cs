/*
 * Builds the detail model for one imported SQL view from the MySQL context, along with the
 * executed queries that read from it. The user and database are checked first, and any failed
 * lookup throws. The view record is mapped with AutoMapper, and each status id is then resolved to
 * its description.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using AutoMapper;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Data.SqlClient;
using WelveRio.Models.ModelContexts.MySQLContext;

namespace WelveRio.Models.Repository
{
    public partial class ManageViewRepository : IManageViewRepository
    {
		private GetImportedViewDetailViewModel GetDetailImportedViewMySQL(int id, CommonPELRIMEXRequestModel model, string userId)
		{
			// Everything is materialized before the context is disposed.
			using (var db = new MySQLEQQueryEntities())
			{
				// A user with LockoutEnabled set counts as inactive and is rejected.
				var user = db.tqqaspnetusers.Where(s => s.Id == userId && !s.LockoutEnabled).FirstOrDefault();
				if (user == null)
				{
					throw new Exception("User Id is not found or inactive.");
				}

				var check_db = db.tqqdatabases.Where(s => s.DatabaseId == model.DatabaseId && s.IsActive).FirstOrDefault();
				if (check_db == null)
				{
					throw new Exception("Database Id is not found or inactive.");
				}

				var view_ = db.tqqsqlviews.Where(s => s.SQLViewId == id).FirstOrDefault();
				if (view_ == null)
				{
					throw new Exception(String.Format("{0} is not found.","View"));
				}

				var rs = Mapper.Map<GetImportedViewDetailViewModel>(view_);
				// If no status row matches, Status is left null.
				rs.Status = db.tqqstatus.Where(a => a.StatusId == rs.StatusId).Select(a => a.StatusDescription).FirstOrDefault();

				// History rows are matched by FromObjectName against the mapped SQLName, not by
				// view id.
				var history = db.tqqsqlexecs.Where(a => a.FromObjectName.Equals(rs.SQLName)).AsEnumerable();
				rs.QueryUsingViewList = history.Select(f => Mapper.Map<GetQueryUsingViewViewModel>(f)).ToList();
				foreach (var item in rs.QueryUsingViewList)
				{
					// Runs one status lookup per history row.
					item.Status = db.tqqstatus.Where(a => a.StatusId == item.StatusId).Select(a => a.StatusDescription).FirstOrDefault();
				}

				return rs;
			}
		}
	}
}
