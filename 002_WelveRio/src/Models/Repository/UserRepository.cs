/*
 * Reads ASP.NET Identity users and role membership from whichever database the static
 * ConnectionSQLModel.DBSystem names. Each public method switches on that value and calls a private
 * MSSQL or MySQL variant. Any other value gets null, or false from IsInRole, without touching a
 * database. Each variant opens its own context in a using block and disposes it before returning,
 * so results are detached copies built by AutoMapper or plain strings. DBSystem is read on every
 * call, so it must be set before the first lookup.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts;
using WelveRio.Models.ModelContexts.Identity;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace WelveRio.Models.Repository
{
    public class UserRepository : IRepository.IUserRepository
    {
        /// <summary>
        /// Finds a user by exact UserName. For a known DB system a missing user throws "User not
        /// found" rather than returning null, so null only means the DB system was not recognised.
        /// </summary>
        public AspNetUser GetUserByName(string name)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return GetUserByNameMSSQL(name);
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return GetUserByNameMySQL(name);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Bare throw rethrows the same exception with its stack trace intact, so callers
                // see the variant's exception unchanged.
                throw;
            }
        }

        /// <summary>
        /// Same pattern as GetUserByName, matching on the Id key instead.
        /// </summary>
        public AspNetUser GetUserById(string userId)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return GetUserByIdMSSQL(userId);
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return GetUserByIdMySQL(userId);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns role names for the user; an unknown user and a user without roles both give an
        /// empty list, not an exception.
        /// </summary>
        public IList<string> GetRolesOfUser(string userId)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return GetRolesOfUserMSSQL(userId);
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return GetRolesOfUserMySQL(userId);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Answers false for an unrecognised DB system instead of throwing, so false does not by
        /// itself prove the user lacks the role.
        /// </summary>
        public bool IsInRole(string userId, string roleName)
        {
            try
            {
                if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                {
                    return IsInRoleMSSQL(userId, roleName);
                }
                else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                {
                    return IsInRoleMySQL(userId, roleName);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The user and role-name filter runs in the database, and any matching row yields true.
        /// Example: a user holding only "Admin" gets true for "Admin" and false for "Editor".
        /// </summary>
        private bool IsInRoleMSSQL(string userId, string roleName)
        {
            using (SQLServerEQQueryEntities eQ_Query_Context = new SQLServerEQQueryEntities())
            {
                var userrole = eQ_Query_Context.tQQAspNetUserRoles
                    .Include(e => e.tQQAspNetRole)
                    .Where(s => s.UserId == userId && s.tQQAspNetRole.Name == roleName)
                    .FirstOrDefault();

                if (userrole == null)
                    return false;
                else
                    return true;
            }
        }

        private IList<string> GetRolesOfUserMSSQL(string userId)
        {
            using (SQLServerEQQueryEntities eQ_Query_Context = new SQLServerEQQueryEntities())
            {
                // Projects to role names inside the query, so only the names come back and no role
                // entities leave the disposed context.
                var userroles = eQ_Query_Context.tQQAspNetUserRoles
                    .Include(e => e.tQQAspNetRole)
                    .Where(s => s.UserId == userId)
                    .Select(x => x.tQQAspNetRole.Name)
                    .ToList();

                if (userroles == null)
                    throw new Exception("User not found");

                return userroles;
            }
        }

        private AspNetUser GetUserByNameMSSQL(string name)
        {
            using (SQLServerEQQueryEntities eQ_Query_Context = new SQLServerEQQueryEntities())
            {
                // FirstOrDefault takes the first matching row if several share the name.
                var userFromDB = eQ_Query_Context.tQQAspNetUsers.Where(s => s.UserName == name).FirstOrDefault();
                if (userFromDB == null)
                    throw new Exception("User not found");

                // Mapper.Map converts the SQL Server entity to the Identity AspNetUser. The static
                // AutoMapper configuration must already define this map, and the copy is made
                // while the context is still open.
                return Mapper.Map<AspNetUser>(userFromDB);
            }
        }

        private AspNetUser GetUserByIdMSSQL(string userId)
        {
            using (SQLServerEQQueryEntities eQ_Query_Context = new SQLServerEQQueryEntities())
            {
                var userFromDB = eQ_Query_Context.tQQAspNetUsers.Where(s => s.Id == userId).FirstOrDefault();
                if (userFromDB == null)
                    throw new Exception("User not found");

                return Mapper.Map<AspNetUser>(userFromDB);
            }
        }
        /// <summary>
        /// MySQL twin of IsInRoleMSSQL, run against the lower-case tqq sets of
        /// MySQLEQQueryEntities.
        /// </summary>
        private bool IsInRoleMySQL(string userId, string roleName)
        {
            using (MySQLEQQueryEntities eQ_Query_Context = new MySQLEQQueryEntities())
            {
                var userrole = eQ_Query_Context.tqqaspnetuserroles
                    .Include("tQQAspNetRole")
                    .Where(s => s.UserId == userId && s.tqqaspnetrole.Name == roleName)
                    .FirstOrDefault();

                if (userrole == null)
                    return false;
                else
                    return true;
            }
        }

        private IList<string> GetRolesOfUserMySQL(string userId)
        {
            using (MySQLEQQueryEntities eQ_Query_Context = new MySQLEQQueryEntities())
            {
                // Same projection as the MSSQL variant: names only, and an empty list when nothing
                // matches.
                var userroles = eQ_Query_Context.tqqaspnetuserroles
                    .Include("tQQAspNetRole")
                    .Where(s => s.UserId == userId)
                    .Select(x => x.tqqaspnetrole.Name)
                    .ToList();

                if (userroles == null)
                    throw new Exception("User not found");

                return userroles;
            }
        }

        private AspNetUser GetUserByNameMySQL(string name)
        {
            using (MySQLEQQueryEntities eQ_Query_Context = new MySQLEQQueryEntities())
            {
                var userFromDB = eQ_Query_Context.tqqaspnetusers.Where(s => s.UserName == name).FirstOrDefault();
                if (userFromDB == null)
                    throw new Exception("User not found");

                // Needs its own AutoMapper map from the MySQL user entity, separate from the SQL
                // Server one.
                return Mapper.Map<AspNetUser>(userFromDB);
            }
        }

        private AspNetUser GetUserByIdMySQL(string userId)
        {
            using (MySQLEQQueryEntities eQ_Query_Context = new MySQLEQQueryEntities())
            {
                // Matches the Id key; no row throws before mapping.
                var userFromDB = eQ_Query_Context.tqqaspnetusers.Where(s => s.Id == userId).FirstOrDefault();
                if (userFromDB == null)
                    throw new Exception("User not found");

                return Mapper.Map<AspNetUser>(userFromDB);
            }
        }
    }
}
