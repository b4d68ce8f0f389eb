/*
 * Exposes the static Utility helpers through the IUtilityWrapper instance interface, so callers
 * can depend on an injectable object instead of the static class. Every member passes its
 * arguments unchanged to the Utility method of the same name and returns that result. The wrapper
 * adds no validation, caching or exception handling of its own.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;

namespace WelveRio.Helpers
{
    public class UtilityWrapper : IUtilityWrapper
    {
        public string CreateRandomString(int length, string prefix)
        {
            return Utility.CreateRandomString(length, prefix);
        }

        /// <summary>
        /// Takes a System.Web HttpRequest rather than a Web API HttpRequestMessage, so callers must
        /// have a System.Web request to pass.
        /// </summary>
        public CommonPELRIMEXRequestModel GetCommonPELRIMEXModel(System.Web.HttpRequest httpRequest)
        {
            return Utility.GetCommonPELRIMEXModel(httpRequest);
        }

        public string GetEnumDescription(Enum value)
        {
            return Utility.GetEnumDescription(value);
        }

        public GetObjectWrapperCharacter GetObjectWrapperChar()
        {
            return Utility.GetObjectWrapperChar();
        }

        public ParameterModel GetParameterModel(System.Web.HttpRequest httpRequest)
        {
            return Utility.GetParameterModel(httpRequest);
        }

        public QueryModel GetQueryModel(System.Web.HttpRequest httpRequest)
        {
            return Utility.GetQueryModel(httpRequest);
        }

        /// <summary>
        /// When comparision is omitted, null is forwarded as is.
        /// </summary>
        public string GetWhereConditionString(Type t, string filterName, string filterValue, string comparision = null)
        {
            return Utility.GetWhereConditionString(t, filterName, filterValue, comparision);
        }

        public bool IsInternetAvailable()
        {
            return Utility.IsInternetAvailable();
        }

        public bool IsValidURL(string URL)
        {
            return Utility.IsValidURL(URL);
        }

        public string RandomString(int length)
        {
            return Utility.RandomString(length);
        }

        /// <summary>
        /// The byte array is handed over unchanged; no base64 decoding happens in this wrapper.
        /// </summary>
        public string ReadTextFromBinary(byte[] base64Data)
        {
            return Utility.ReadTextFromBinary(base64Data);
        }

        public List<string> VerifyForeignKeys(List<KeyWithTwoValuesPair> listForeignKeys)
        {
            return Utility.VerifyForeignKeys(listForeignKeys);
        }

        /// <summary>
        /// Role and level are Constants enums, and the boolean comes straight from Utility with no
        /// further check.
        /// </summary>
        public bool VerifyUserRole(string userId, Constants.PELRIMEXRole role, Constants.PELRIMEXPermissionLevel level)
        {
            return Utility.VerifyUserRole(userId, role, level);
        }

        public bool VerifyUserDatabase(int databaseId, string userId)
        {
            return Utility.VerifyUserDatabase(databaseId, userId);
        }

        public List<UserDatabasePermissionScopeItem> GetAssignedDatabases(string userId)
        {
            return Utility.GetAssignedDatabases(userId);
        }

        /// <summary>
        /// An omitted requestedDatabaseId is forwarded as null.
        /// </summary>
        public List<UserDatabasePermissionScopeItem> ResolveAuthorizedDatabases(string userId, int? requestedDatabaseId = null)
        {
            return Utility.ResolveAuthorizedDatabases(userId, requestedDatabaseId);
        }
    }
}
