/*
 * Groups helpers for random strings, reading request models from a System.Web HttpRequest,
 * building a where-condition string for a filter on a type, URL and internet checks, foreign key
 * checks, and user role and database authorization.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Instance face of the static Utility helpers, so repositories can take it by injection.
    /// </summary>
    public interface IUtilityWrapper
    {
        string CreateRandomString(int length, string prefix);
        CommonPELRIMEXRequestModel GetCommonPELRIMEXModel(System.Web.HttpRequest httpRequest);
        ParameterModel GetParameterModel(System.Web.HttpRequest httpRequest);
        QueryModel GetQueryModel(System.Web.HttpRequest httpRequest);
        /// <summary>
        /// comparision is optional, and filterName and filterValue arrive as strings whatever the
        /// property type in t.
        /// </summary>
        string GetWhereConditionString(Type t, string filterName, string filterValue, string comparision = null);
        bool IsInternetAvailable();
        bool IsValidURL(string URL);
        string RandomString(int length);
        string ReadTextFromBinary(byte[] base64Data);
        List<string> VerifyForeignKeys(List<KeyWithTwoValuesPair> listForeignKeys);
        bool VerifyUserRole(string userId, Constants.PELRIMEXRole role, Constants.PELRIMEXPermissionLevel level);
        bool VerifyUserDatabase(int databaseId, string userId);
        List<UserDatabasePermissionScopeItem> GetAssignedDatabases(string userId);
        /// <summary>
        /// requestedDatabaseId defaults to null; GetAssignedDatabases returns the same item type
        /// without that argument.
        /// </summary>
        List<UserDatabasePermissionScopeItem> ResolveAuthorizedDatabases(string userId, int? requestedDatabaseId = null);
    }
}
