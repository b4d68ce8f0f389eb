using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.IRepository;
using System;
using System.Linq;
using System.Collections.Generic;

namespace WelveRio.Models.Repository
{
	/// <summary>
	/// MySQL-specific implementation of UserDatabaseRepository that handles user database
	/// operations using Entity Framework with MySQL provider.
	/// </summary>
	public class UserDatabaseRepositoryMySQL : UserDatabaseRepositoryBase
	{
		/// <summary>
		/// MySQL database context interface for database operations
		/// </summary>
		private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
		/// <summary>
		/// Used for the foreign-key and role checks that must pass before any row is written.
		/// </summary>
		private readonly IUtilityWrapper _utilityWrapper;

		/// <summary>
		/// Initializes a new instance of the UserDatabaseRepositoryMySQL class
		/// </summary>
		/// <param name="mySQLEQQDbContext">MySQL database context interface</param>
		/// <param name="utilityWrapper">Utility wrapper for validation</param>
		public UserDatabaseRepositoryMySQL(IMySQLEQQDbContext mySQLEQQDbContext, IUtilityWrapper utilityWrapper)
		{
			_mySQLEQQDbContext = mySQLEQQDbContext;
			_utilityWrapper = utilityWrapper;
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
				return GetUserDatabaseMySQL(model);
			}
			catch (Exception ex)
			{
				throw;
			}
		}



		/// <summary>
		/// Creates a new user database using MySQL Entity Framework AutoMapper conversion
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
				// Each entry names a table, its key column and the value to look for; the user ID
				// is quote-wrapped as text while the database ID is not.
				List<KeyWithTwoValuesPair> foreignKeyList = new List<KeyWithTwoValuesPair>();
				foreignKeyList.Add(new KeyWithTwoValuesPair { Key = "tQQAspNetUsers", Value1 = "Id", Value2 = model.UserId.ToString(), ValueQuoteWrap = true });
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
				return CreateUserDatabaseMySQL(model, userId);
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Creates a new user database in MySQL database with duplicate user/database checking
		/// Automatically maps model to database entity using AutoMapper and saves changes
		/// </summary>
		/// <param name="model">The create user database request to add</param>
		/// <param name="userId">User ID initiating the request</param>
		/// <returns>Created user database view model including user database ID</returns>
		/// <exception cref="Exception">Thrown when the user already has permission for the database</exception>
		private CreateUserDatabaseViewModel CreateUserDatabaseMySQL(CreateUserDatabaseBindingModel model, string userId)
		{
			// One context per call, disposed at the end, so the duplicate check and the insert
			// share the same connection.
			using (var mysqlEQQueryEntities = _mySQLEQQDbContext.Create())
			{
				#region Check Duplicate User Database
				// The duplicate test reads before inserting; two concurrent requests for the same
				// pair can both pass it unless the table enforces uniqueness.
				var foundDuplicateUserDatabase = mysqlEQQueryEntities.tqquserdatabases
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
				tqquserdatabase userdatabase = Mapper.Map<tqquserdatabase>(model);
				mysqlEQQueryEntities.tqquserdatabases.Add(userdatabase);
				mysqlEQQueryEntities.SaveChanges();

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
		/// Retrieves the user database matching the database ID and user ID from MySQL database
		/// </summary>
		/// <param name="model">The get user database request with database ID and user ID</param>
		/// <returns>User database view model with the user database ID</returns>
		/// <exception cref="Exception">Thrown when the user database is not found</exception>
		private GetUserDatabaseViewModel GetUserDatabaseMySQL(GetUserDatabaseBindingModel model)
		{
			using (var mysqlEQQueryEntities = _mySQLEQQDbContext.Create())
			{
				// A missing pair is reported as an exception rather than a null view model, so
				// callers must handle it as an error.
				var tempResult = mysqlEQQueryEntities.tqquserdatabases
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
