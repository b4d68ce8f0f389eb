/*
 * Reads and creates rows linking a user to a database, choosing at call time between a SQL Server
 * and a MySQL Entity Framework context from the static ConnectionSQLModel.DBSystem. Public methods
 * do the engine-independent work and then dispatch; the private method pairs repeat the same logic
 * over differently named entity sets. Creation runs in a fixed order: foreign-key existence check,
 * role check, duplicate (DatabaseId, UserId) check, AutoMapper mapping, insert. Each private
 * method opens and disposes its own context, so no state is shared between calls.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public class UserDatabaseRepository : IUserDatabaseRepository
    {
        public GetUserDatabaseViewModel GetUserDatabase(GetUserDatabaseBindingModel model)
        {

            try
            {
                // A DBSystem value other than MSSQL or MySQL falls through to return null, not an
                // exception, so callers must handle a null result.
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return GetUserDatabaseMSSQL(model);
                }

                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return GetUserDatabaseMySQL(model);
                }

                return null;
            }
            catch (Exception)
            {
                // A bare throw rethrows the same exception with its stack trace intact; the catch
                // adds no handling.
                throw;
            }            
        }


        public CreateUserDatabaseViewModel CreateUserDatabase(CreateUserDatabaseBindingModel model, string userId)
        {

            try
            {
                #region Check referential integrity
                // Each pair gives Key, Value1, Value2 and ValueQuoteWrap for
                // Utility.VerifyForeignKeys; for UserId u1 and DatabaseId 5 the list holds
                // (tQQAspNetUsers, Id, u1, true) and (tQQDatabase, DatabaseId, 5, false).
                var foreignKeyExists = new List<KeyWithTwoValuesPair>();


                foreignKeyExists.Add(new KeyWithTwoValuesPair()
                {
                    Key = "tQQAspNetUsers",
                    Value1 = "Id",
                    Value2 = model.UserId.ToString(),
                    ValueQuoteWrap = true
                });

                foreignKeyExists.Add(new KeyWithTwoValuesPair()
                {
                    Key = "tQQDatabase",
                    Value1 = "DatabaseId",
                    Value2 = model.DatabaseId.ToString(),
                    ValueQuoteWrap = false
                });

                //Check Referential Integrity
                List<string> lst = Utility.VerifyForeignKeys(foreignKeyExists);
                // Any returned entry fails the create; entries are joined with ", ", so entries a
                // and b give "Foreign Key(s) does not exist: a, b". This check runs before the
                // role check, so a caller without the role still sees foreign-key errors first.
                if (lst.Count > 0)
                {
                    string message = string.Format("Foreign Key(s) does not exist: {0}", String.Join(", ", lst));
                    throw new Exception(message);
                }

                //Check permission
                var role = Constants.PELRIMEXRole.SettingsAdmin;
                var privelege = Constants.PELRIMEXPermissionLevel.Use;
                // Checks the caller's userId for SettingsAdmin at Use level, not model.UserId, the
                // user the new row is for.
                var verify = Utility.VerifyUserRole(userId, role, privelege);
                if (!verify)
                {
                    // The role is passed through GetEnumDescription, while privelege is formatted
                    // directly.
                    string message = string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(role), privelege);
                    throw new Exception(message);
                }

                #endregion

                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return CreateUserDatabaseMSSQL(model, userId);
                }

                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return CreateUserDatabaseMySQL(model, userId);
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }

        }

        #region Methods: MSSQL

        private CreateUserDatabaseViewModel CreateUserDatabaseMSSQL(CreateUserDatabaseBindingModel model,
                                                                    string userId)
        {
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {

                // Only one row may exist per (DatabaseId, UserId) pair; an existing one ends the
                // create with an exception before anything is written.
                var existingUserDatabaseRecord = context.tQQUserDatabases.Where(s => s.DatabaseId == model.DatabaseId
                                                                                    && s.UserId == model.UserId)
                                                                                    .FirstOrDefault();
                if (existingUserDatabaseRecord != null)
                {
                    string message = "Target User has been set permission already for target Database.";
                    throw new Exception(message);
                }

                //Prepare data- mapping here
                var tQQUserDatabase = Mapper.Map<tQQUserDatabase>(model);

                //Create record
                context.tQQUserDatabases.Add(tQQUserDatabase);
                context.SaveChanges();

                var result = new CreateUserDatabaseViewModel();
                // If the key is store-generated, Entity Framework sets it on the tracked entity
                // during SaveChanges, so this read has to come after the save.
                result.UserDatabaseId = tQQUserDatabase.UserDatabaseId;
                return result;
            }
        }

        private GetUserDatabaseViewModel GetUserDatabaseMSSQL(GetUserDatabaseBindingModel model)
        {
            using (SQLServerEQQueryEntities context = new SQLServerEQQueryEntities())
            {

                var tQQUserDatabase = context.tQQUserDatabases
                                                .Where(s => s.DatabaseId == model.DatabaseId
                                                         && s.UserId == model.UserId)

                                                       .FirstOrDefault();

                // A missing pair throws instead of returning null, so GetUserDatabase returns null
                // only for an unrecognised DBSystem.
                if (tQQUserDatabase == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "tQQUserDatabases"));
                }

                //Prepare Data
                var result = new GetUserDatabaseViewModel();
                // Only the link id is copied into the result; no other column of the row is
                // returned.
                result.UserDatabaseId = tQQUserDatabase.UserDatabaseId;
                return result;
            }
        }

        #endregion Methods: MSSQL

        #region Methods: MySQL

        private CreateUserDatabaseViewModel CreateUserDatabaseMySQL(CreateUserDatabaseBindingModel model,
                                                                    string userId)
        {
            using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
            {

                // Same duplicate check as the SQL Server path, run against the lower-case MySQL
                // entity set.
                var existingUserDatabaseRecord = context.tqquserdatabases.Where(s => s.DatabaseId == model.DatabaseId
                                                                                    && s.UserId == model.UserId)
                                                                                    .FirstOrDefault();
                if (existingUserDatabaseRecord != null)
                {
                    string message = "Target User has been set permission already for target Database.";
                    throw new Exception(message);
                }

                //Prepare data- mapping here
                var tQQUserDatabase = Mapper.Map<tqquserdatabase>(model);

                //Create record
                context.tqquserdatabases.Add(tQQUserDatabase);
                context.SaveChanges();

                var result = new CreateUserDatabaseViewModel();
                result.UserDatabaseId = tQQUserDatabase.UserDatabaseId;
                return result;
            }
        }

        private GetUserDatabaseViewModel GetUserDatabaseMySQL(GetUserDatabaseBindingModel model)
        {
            using (MySQLEQQueryEntities context = new MySQLEQQueryEntities())
            {

                var tQQUserDatabase = context.tqquserdatabases
                                                .Where(s => s.DatabaseId == model.DatabaseId
                                                         && s.UserId == model.UserId)

                                                       .FirstOrDefault();

                if (tQQUserDatabase == null)
                {
                    throw new Exception(string.Format("{0} is not found.", "tQQUserDatabases"));
                }

                //Prepare Data
                var result = new GetUserDatabaseViewModel();
                result.UserDatabaseId = tQQUserDatabase.UserDatabaseId;
                return result;
            }
        }

        #endregion Methods: MySQL
    }
}
