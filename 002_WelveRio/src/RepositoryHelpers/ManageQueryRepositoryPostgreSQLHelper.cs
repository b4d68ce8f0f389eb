/*
 * Turns a PostgreSQL argument type name and the client's text into an NpgsqlDbType and a typed
 * value, and reads a function's argument names from pg_catalog. The two methods work apart:
 * GetNpgsqlDbTypeAndValue touches no database, while GetFunctionParameters opens its own
 * connection, from the PostgreSQLEQQueryEntities connection string, on each call.
 */
using WelveRio.Models.IRepositoryHelpers;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;

namespace WelveRio.RepositoryHelpers
{
    /// <summary>
    /// PostgreSQL helpers for calling the function of a saved query: its argument names, and the
    /// typed value of each argument from the text the client sent.
    /// </summary>
    public class ManageQueryRepositoryPostgreSQLHelper : IManageQueryRepositoryPostgreSQLHelper
    {
        /// <summary>
        /// Returns a two-entry dictionary: "Value" holds the converted value or DBNull, and
        /// "NpgsqlDbType" holds the matched type. Parse errors from the chosen converter, such as
        /// FormatException or OverflowException, reach the caller.
        /// </summary>
        public Dictionary<string, object> GetNpgsqlDbTypeAndValue(string dataType, string value)
        {
            // A null type name becomes empty and falls to the Varchar default. Case and
            // surrounding spaces are ignored, so "INTEGER " matches "integer".
            string type = (dataType ?? string.Empty).Trim().ToLowerInvariant();
            int bracket = type.IndexOf('(');
            if (bracket >= 0)
            {
                // "character varying(50)", "numeric(10,2)": the size does not change the type.
                type = type.Substring(0, bracket).Trim();
            }

            NpgsqlDbType dbType;
            Func<string, object> convert;
            // Each case pairs a type with a converter that parses with the invariant culture, so
            // "1.5" means one and a half under any server culture. A value out of range throws:
            // "40000" for smallint overflows short.
            switch (type)
            {
                case "smallint":
                case "int2":
                    dbType = NpgsqlDbType.Smallint;
                    convert = s => short.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    break;
                case "integer":
                case "int":
                case "int4":
                    dbType = NpgsqlDbType.Integer;
                    convert = s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    break;
                case "bigint":
                case "int8":
                    dbType = NpgsqlDbType.Bigint;
                    convert = s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    break;
                case "numeric":
                case "decimal":
                case "money":
                    dbType = NpgsqlDbType.Numeric;
                    convert = s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);
                    break;
                case "real":
                case "float4":
                    dbType = NpgsqlDbType.Real;
                    convert = s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                    break;
                case "double precision":
                case "float8":
                    dbType = NpgsqlDbType.Double;
                    convert = s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                    break;
                case "boolean":
                case "bool":
                case "bit":
                    dbType = NpgsqlDbType.Boolean;
                    // "1" gives true and "0" gives false. Other text goes to bool.Parse, which
                    // accepts "true" or "false" in any case and throws on anything else, such as
                    // "yes".
                    convert = s => s == "1" || (s != "0" && bool.Parse(s));
                    break;
                case "date":
                    dbType = NpgsqlDbType.Date;
                    // Only the date part is kept; a time of day given in the text is discarded.
                    convert = s => DateTime.Parse(s, CultureInfo.InvariantCulture).Date;
                    break;
                case "timestamp":
                case "timestamp without time zone":
                    dbType = NpgsqlDbType.Timestamp;
                    convert = s => DateTime.Parse(s, CultureInfo.InvariantCulture);
                    break;
                case "timestamp with time zone":
                case "timestamptz":
                    dbType = NpgsqlDbType.TimestampTz;
                    // Text without an offset is taken as UTC, and text with an offset is converted
                    // to UTC, so the value always carries a UTC instant.
                    convert = s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    break;
                case "time":
                case "time without time zone":
                    dbType = NpgsqlDbType.Time;
                    convert = s => TimeSpan.Parse(s, CultureInfo.InvariantCulture);
                    break;
                case "uuid":
                    dbType = NpgsqlDbType.Uuid;
                    convert = s => Guid.Parse(s);
                    break;
                case "character":
                case "char":
                case "bpchar":
                    dbType = NpgsqlDbType.Char;
                    convert = s => s;
                    break;
                case "text":
                    dbType = NpgsqlDbType.Text;
                    convert = s => s;
                    break;
                default:
                    // character varying and any type not listed travel as text.
                    dbType = NpgsqlDbType.Varchar;
                    convert = s => s;
                    break;
            }

            // Null or empty text gives DBNull for every type. Whitespace-only text is not empty,
            // so it trims to "": the numeric, date and uuid converters throw on that, while the
            // text types pass "" through.
            object typedValue = string.IsNullOrEmpty(value) ? (object)DBNull.Value : convert(value.Trim());
            return new Dictionary<string, object>
            {
                { "Value", typedValue },
                { "NpgsqlDbType", dbType }
            };
        }

        public List<string> GetFunctionParameters(string functionName)
        {
            var parameters = new List<string>();
            // Matching is by name alone, so overloads or same-named functions in other schemas
            // each add their names. The IS NOT NULL filter skips functions that have no named
            // arguments.
            const string query = "SELECT proargnames FROM pg_catalog.pg_proc WHERE proname = @FunctionName AND proargnames IS NOT NULL;";
            string connectionString = ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"].ConnectionString;
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(query, connection))
                {
                    // A null name is sent as empty text, which matches no function and gives an
                    // empty list.
                    command.Parameters.AddWithValue("@FunctionName", functionName ?? string.Empty);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The array lists argument names in declaration order; when several
                            // rows match, their names are appended one after another.
                            string[] names = reader.GetFieldValue<string[]>(0);
                            if (names != null)
                            {
                                parameters.AddRange(names);
                            }
                        }
                    }
                }
            }
            return parameters;
        }
    }
}
