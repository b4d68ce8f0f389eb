using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.IRepository;
using System;
using System.Linq;
using System.Collections.Generic;

namespace WelveRio.Models.Repository
{
	/// <summary>
	/// PostgreSQL-specific implementation of UserDatabaseRepository that handles user database
	/// operations using Entity Framework with PostgreSQL provider.
	/// </summary>
	public class UserDatabaseRepositoryPostgreSQL : UserDatabaseRepositoryBase
	{
		/// <summary>
		/// PostgreSQL database context interface for database operations
		/// </summary>
		private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
		/// <summary>
		/// Used for the foreign-key and role checks that must pass before any row is written.
		/// </summary>
		private readonly IUtilityWrapper _utilityWrapper;

		/// <summary>
		/// Initializes a new instance of the UserDatabaseRepositoryPostgreSQL class
		/// </summary>
		/// <param name="postgreSQLEQQDbContext">PostgreSQL database context interface</param>
		/// <param name="utilityWrapper">Utility wrapper for validation</param>
		public UserDatabaseRepositoryPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext, IUtilityWrapper utilityWrapper)
		{
			_postgreSQLEQQDbContext = postgreSQLEQQDbContext;
			_utilityWrapper = utilityWrapper;
		}

		/// <summary>
		/// Creates a new user database using Entity Framework AutoMapper conversion
		/// </summary>
		/// <param name="model">The create user database request to add</param>
		/// <param name="userId">User ID initiating the request</param>
		/// <returns>Created user database view model</returns>
		/// <exception cref="Exception">Thrown when validation fails</exception>
		public override CreateUserDatabaseViewModel CreateUserDatabase(CreateUserDatabaseBindingModel model, string userId)
		{
			try
			{
				#region Check Foreign key
				// Each entry names a table, its key column and the value to look for; here the
				// user table is named tQQAspNetUser, unlike the other engines.
				List<KeyWithTwoValuesPair> foreignKeyList = new List<KeyWithTwoValuesPair>();
				foreignKeyList.Add(new KeyWithTwoValuesPair { Key = "tQQAspNetUser", Value1 = "Id", Value2 = model.UserId.ToString(), ValueQuoteWrap = true });
				foreignKeyList.Add(new KeyWithTwoValuesPair { Key = "tQQDatabase", Value1 = "DatabaseId", Value2 = model.DatabaseId.ToString(), ValueQuoteWrap = false });

				// Verify foreign keys exist
				List<string> missingForeignKeys = _utilityWrapper.VerifyForeignKeys(foreignKeyList);
				// Every missing key is reported in one message, so a request with both a bad user
				// and a bad database lists both names.
				if (missingForeignKeys.Count > 0)
				{
					var errMessage = string.Format("Foreign Key(s) does not exist: {0}", string.Join(", ", missingForeignKeys));
					throw new Exception(errMessage);
				}
				#endregion

				#region Check Role Level
				//At least Use - Settings Admin
				Constants.PELRIMEXRole roleLevel = Constants.PELRIMEXRole.SettingsAdmin;
				// Both role and permission level must be met; the check runs after the foreign
				// keys, so a caller without the role still learns which keys are missing.
				Constants.PELRIMEXPermissionLevel permissionLevel = Constants.PELRIMEXPermissionLevel.Use;
				bool isRoleLevel = _utilityWrapper.VerifyUserRole(userId, roleLevel, permissionLevel);
				if (!isRoleLevel)
				{
					var errMessage = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(roleLevel), permissionLevel.ToString());
					throw new Exception(errMessage);
				}
				#endregion

				// Reached only when both keys exist and the caller holds the role, so the
				// duplicate check below can assume valid IDs.
				return CreateUserDatabasePostgreSQL(model, userId);
			}
			catch (Exception ex)
			{
				throw;
			}
		}
		/// <summary>
		/// Retrieves a specific user database by database ID and user ID using Entity Framework
		/// </summary>
		/// <param name="model">The get user database request with database ID and user ID</param>
		/// <returns>User database view model with the user database ID</returns>
		/// <exception cref="Exception">Thrown when the user database is not found</exception>
		public override GetUserDatabaseViewModel GetUserDatabase(GetUserDatabaseBindingModel model)
		{
			// The catch rethrows with a bare throw, so callers see the original exception and
			// stack trace unchanged.
			try
			{
				return GetUserDatabasePostgreSQL(model);
			}
			catch (Exception ex)
			{
				throw;
			}
		}


		/// <summary>
		/// Creates a new user database in PostgreSQL database with duplicate user/database checking
		/// Automatically maps model to database entity using AutoMapper and saves changes
		/// </summary>
		/// <param name="model">The create user database request to add</param>
		/// <param name="userId">User ID initiating the request</param>
		/// <returns>Created user database view model including user database ID</returns>
		/// <exception cref="Exception">Thrown when the user already has permission for the database</exception>
		private CreateUserDatabaseViewModel CreateUserDatabasePostgreSQL(CreateUserDatabaseBindingModel model, string userId)
		{
			using (var postgreSQLEQQueryEntities = _postgreSQLEQQDbContext.Create())
			{
				#region Check Duplicate User Database
				// The duplicate test reads before inserting; two concurrent requests for the same
				// pair can both pass it unless the table enforces uniqueness.
				var foundDuplicateUserDatabase = postgreSQLEQQueryEntities.tQQUserDatabases
					.Where(s => s.DatabaseId == model.DatabaseId && s.UserId == model.UserId)
					.FirstOrDefault();
				if (foundDuplicateUserDatabase != null)
				{
					var errMessage = "Target User has been set permission already for target Database.";
					throw new Exception(errMessage);
				}
				#endregion

				// The new row comes from the request model alone; the caller's userId is not
				// written into it.
				tQQUserDatabase userdatabase = Mapper.Map<tQQUserDatabase>(model);
				postgreSQLEQQueryEntities.tQQUserDatabases.Add(userdatabase);
				postgreSQLEQQueryEntities.SaveChanges();

				var viewModel = new CreateUserDatabaseViewModel
				{
					UserDatabaseId = userdatabase.UserDatabaseId
				};
				// UserDatabaseId is read after SaveChanges, which fills in the key the database
				// generated.
				return viewModel;
			}
		}



		/// <summary>
		/// Retrieves the user database matching the database ID and user ID from PostgreSQL database
		/// </summary>
		/// <param name="model">The get user database request with database ID and user ID</param>
		/// <returns>User database view model with the user database ID</returns>
		/// <exception cref="Exception">Thrown when the user database is not found</exception>
		private GetUserDatabaseViewModel GetUserDatabasePostgreSQL(GetUserDatabaseBindingModel model)
		{
			using (var postgreSQLEQQueryEntities = _postgreSQLEQQDbContext.Create())
			{
				// A missing pair is reported as an exception rather than a null view model, so
				// callers must handle it as an error.
				var tempResult = postgreSQLEQQueryEntities.tQQUserDatabases
					.Where(s => s.DatabaseId == model.DatabaseId && s.UserId == model.UserId)
					.FirstOrDefault();
				if (tempResult == null)
				{
					throw new Exception(string.Format("{0} is not found.", "tQQUserDatabases"));
				}

				var result = new GetUserDatabaseViewModel
				{
					UserDatabaseId = tempResult.UserDatabaseId
                };

				return result;
			}
		}
	}
}
