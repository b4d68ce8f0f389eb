/*
 * Holds models for registering and maintaining database connections, plus a view model that
 * derives connection-screen defaults from the application's own configured connection string.
 * GetDbSystemTypeViewModel reads the current system from ConnectionSQLModel.DBSystem on each
 * access and picks the matching named entry from ConfigurationManager. It unwraps an embedded
 * provider connection string when one is present, then parses host and port out of key=value
 * pairs. The other classes carry data only, and their Required attributes make model validation
 * reject requests that lack the marked fields.
 */
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Web;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    public class DatabaseBindingModels
    {

    }
    /// <summary>
    /// Registration request. Schema, IsActive and UsingServerInstance are optional; the other
    /// fields are required.
    /// </summary>
    public class CreateDatabaseBindingModel
    {
        [Required]
        public string ServerInstance { get; set; }

        [Required]
        public string Database { get; set; }
        public string Schema { get; set; }
        public bool IsActive { get; set; }

        [Required]
        public string SQLServerUser { get; set; }

        [Required]
        public string SQLServerPassword { get; set; }
        public string UsingServerInstance { get; set; }
    }
    public class UpdateDatabaseBindingModel
    {
        [Required]
        public int DatabaseId { get; set; }
        public bool IsActive { get; set; }

        public int UsingDatabaseId { get; set; }
    }
    public class DeleteDatabaseBindingModel
    {
        [Required]
        public int DatabaseId { get; set; }
        public int UsingDatabaseId { get; set; }
    }
    /// <summary>
    /// Server credentials for listing databases. ServerType is the only optional field.
    /// </summary>
    public class GetAvailableDatabasesBindingModel
    {
        [Required]
        public string ServerInstance { get; set; }

        [Required]
        public string SQLServerUser { get; set; }

        [Required]
        public string SQLServerPassword { get; set; }
        public string ServerType { get; set; }
    }

    public class AvailableDatabaseSchema
    {
        public string Database { get; set; }
        public string Schema { get; set; }
    }

    public class MaintainDbPermissionsBindingModel
    {
        [Required]
        public int DatabaseId { get; set; }

        [Required]
        public string SQLServerUser { get; set; }

        [Required]
        public string SQLServerPassword { get; set; }
    }
    #endregion
    #region View Model
    public class DatabaseViewModels
    {

    }
    /// <summary>
    /// Paging envelope: Data holds one page of databases, while TotalItems, ItemPerPage and
    /// CurrentPage describe the full list.
    /// </summary>
    public class GetDatabasesViewModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetDatabaseViewModel> Data { get; set; }
    }
    public class GetDatabaseViewModel
    {
        public int DatabaseId { get; set; }
        public string ServerInstance { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        public bool IsActive { get; set; }

        public string SQLServerUser { get; set; }

        public string SQLServerPassword { get; set; }

        /// <summary>
        /// Computed on each read from the application-wide ConnectionSQLModel.DBSystem, so every
        /// database row reports the same server type rather than a value stored per database.
        /// </summary>
        public string ServerType => ConnectionSQLModel.DBSystem.ToString();
    }

    public class CreateDatabaseViewModel
    {
        public int DatabaseId { get; set; }
    }
    public class GetServerInstancesViewModel
    {
        public List<GetServerInstanceViewModel> Data { get; set; }
    }
    public class GetServerInstanceViewModel
    {
       public string ServerInstance { get; set; }
    }


    /// <summary>
    /// Using for dynamic insert connection screen info
    /// </summary>
    /// <ver>1.5.2</ver>
    public class GetDbSystemTypeViewModel
    {
        /// <summary>
        /// The same application-wide value that GetDatabaseViewModel.ServerType reports.
        /// </summary>
        public string ServerType => ConnectionSQLModel.DBSystem.ToString();

        /// <summary>
        /// Host part of the configured connection. For SQL Server, the Data Source value is split
        /// on the comma and the first part kept, so "Data Source=db01,1450" gives "db01". MySQL
        /// reads Server and PostgreSQL reads Host. A missing key yields an empty string, and
        /// configuration is re-read on every access.
        /// </summary>
        public string DefaultHost
        {
            get
            {
                string fullConnStr = GetConnectionString();
                string getConnStr = GetProviderConnectionString(fullConnStr) ?? fullConnStr;

                switch (ConnectionSQLModel.DBSystem)
                {
                    case DBSystemName.MSSQL:
                        var sqlDataSourceValue = GetKeyFromConnStr(getConnStr, "Data Source");
                        return sqlDataSourceValue?.Split(',')[0] ?? "";
                    case DBSystemName.MySQL:
                        return GetKeyFromConnStr(getConnStr, "Server") ?? "";
                    case DBSystemName.PostgreSQL:
                        return GetKeyFromConnStr(getConnStr, "Host") ?? "";
                    default:
                        var defaultDataSourceValue = GetKeyFromConnStr(getConnStr, "Data Source");
                        return defaultDataSourceValue?.Split(',')[0] ?? "";
                }
            }
        }

        /// <summary>
        /// Port part of the configured connection. For SQL Server it is the text after the comma in
        /// Data Source, so "db01,1450" gives "1450" while a bare "db01" falls back to "1433". MySQL
        /// and PostgreSQL read a Port key, falling back to "3306" and "5432".
        /// </summary>
        public string DefaultPort
        {
            get
            {
                string fullConnStr = GetConnectionString();
                string getConnStr = GetProviderConnectionString(fullConnStr) ?? fullConnStr;

                switch (ConnectionSQLModel.DBSystem)
                {
                    case DBSystemName.MSSQL:
                        var sqlDataSourceValue = GetKeyFromConnStr(getConnStr, "Data Source");
                        var sqlParts = sqlDataSourceValue?.Split(',');
                        return (sqlParts != null && sqlParts.Length > 1) ? sqlParts[1] : "1433";
                    case DBSystemName.MySQL:
                        return GetKeyFromConnStr(getConnStr, "Port") ?? "3306";
                    case DBSystemName.PostgreSQL:
                        return GetKeyFromConnStr(getConnStr, "Port") ?? "5432";
                    default:
                        var defaultDataSourceValue = GetKeyFromConnStr(getConnStr, "Data Source");
                        var defaultParts = defaultDataSourceValue?.Split(',');
                        return (defaultParts != null && defaultParts.Length > 1) ? defaultParts[1] : "1433";
                }
            }
        }

        /// <summary>
        /// Suggested administrator login for each system. Any system not listed gets the SQL Server
        /// default, "sa".
        /// </summary>
        public string DefaultAdminUser
        {
            get
            {
                switch (ConnectionSQLModel.DBSystem)
                {
                    case DBSystemName.MSSQL:
                        return "sa";
                    case DBSystemName.MySQL:
                        return "root";
                    case DBSystemName.PostgreSQL:
                        return "postgres";
                    default:
                        return "sa";
                }
            }
        }

        /// <summary>
        /// Chooses the named connection string entry that matches the configured system, and falls
        /// back to DefaultConnection for any other value.
        /// </summary>
        private string GetConnectionString()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return ConfigurationManager.ConnectionStrings["SQLServerEQQueryEntities"].ConnectionString;                
                case DBSystemName.MySQL:
                    return ConfigurationManager.ConnectionStrings["MySQLEQQueryEntities"].ConnectionString;
                case DBSystemName.PostgreSQL:
                    return ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"].ConnectionString;
                default:
                    return ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString;
            }
        }
        /// <summary>
        /// Splits on ';' and then '=', compares the trimmed key case-insensitively, and returns the
        /// first matching trimmed value or null. A segment whose value itself contains '=' splits
        /// into more than two parts and is skipped. For example, "Server=a;Port=3306" with key
        /// "port" gives "3306".
        /// </summary>
        private string GetKeyFromConnStr(string connStr, string key)
        {
            var parts = connStr.Split(';');
            foreach (var part in parts)
            {
                var pair = part.Split('=');
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair[1].Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the value that follows "provider connection string=", searched
        /// case-insensitively. It returns null when that key is absent, and callers then parse the
        /// whole string instead.
        /// </summary>
        private string GetProviderConnectionString(string fullConnectionString)
        {
            // Case-insensitive search
            string matchKey = "provider connection string=";
            int startIndex = fullConnectionString.IndexOf(matchKey, StringComparison.OrdinalIgnoreCase);

            if (startIndex == -1) return null; // No provider connection string found

            startIndex += matchKey.Length;

            // Determine if value is quoted
            char quoteChar = fullConnectionString[startIndex];
            // A quoted value may contain semicolons, so it is read up to the matching quote. For
            // example, provider connection string="data source=db01,1450;initial catalog=X" yields
            // data source=db01,1450;initial catalog=X. With no closing quote, the rest of the
            // string is returned.
            if (quoteChar == '"' || quoteChar == '\'')
            {
                startIndex++; // skip the quote
                int endIndex = fullConnectionString.IndexOf(quoteChar, startIndex);
                return endIndex > startIndex
                    ? fullConnectionString.Substring(startIndex, endIndex - startIndex)
                    : fullConnectionString.Substring(startIndex);
            }
            else
            {
                // No quotes — read until semicolon or end
                int endIndex = fullConnectionString.IndexOf(';', startIndex);
                return endIndex > startIndex
                    ? fullConnectionString.Substring(startIndex, endIndex - startIndex)
                    : fullConnectionString.Substring(startIndex);
            }
        }
    }

    /// <summary>
    /// Outcome of one permission check: whether it passed, whether a correction was applied, and a
    /// free-text note.
    /// </summary>
    public class DbPermissionCheckResult
    {
        public string Check { get; set; }
        public bool Passed { get; set; }
        public bool Fixed { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Summary of the checks. AllPassed and FixedCount are separate fields beside the Checks list,
    /// not computed from it.
    /// </summary>
    public class MaintainDbPermissionsViewModel
    {
        public bool AllPassed { get; set; }
        public int FixedCount { get; set; }
        public List<DbPermissionCheckResult> Checks { get; set; }
    }
    #endregion
}
