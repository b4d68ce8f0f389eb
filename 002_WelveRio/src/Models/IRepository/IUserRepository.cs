/*
 * Looks up Identity users by name or id, lists the role names of a user, and tests membership in
 * one role.
 */
using WelveRio.Models.ModelContexts.Identity;
using System.Collections.Generic;

namespace WelveRio.Models.IRepository
{
    public interface IUserRepository
    {
        AspNetUser GetUserByName(string name);
        AspNetUser GetUserById(string userId);
        IList<string> GetRolesOfUser(string userId);
        bool IsInRole(string userId, string roleName);
    }
}
