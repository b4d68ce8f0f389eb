using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNet.Identity;

namespace WelveRio.Helpers
{
    public static partial class Utility
    {
        /// <summary>
        /// The id of the user the request is signed in as (bearer token or API key), or null for an
        /// anonymous request.
        /// </summary>
        public static string GetUserIdFromRequest(HttpRequest request)
        {
            var user = request?.RequestContext?.HttpContext?.User ?? HttpContext.Current?.User;
            if (user == null || user.Identity == null || !user.Identity.IsAuthenticated)
            {
                return null;
            }
            return user.Identity.GetUserId();
        }

        /// <summary>
        /// A checksum of a query's SQL text that ignores letter case and the layout of white space,
        /// so the same query copied between databases gets the same checksum (SHA-256, hex).
        /// </summary>
        public static string GenerateChecksumFromSQLQuery(string sqlQuery)
        {
            string normalized = Regex.Replace(sqlQuery ?? string.Empty, @"\s+", " ").Trim().ToUpperInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
