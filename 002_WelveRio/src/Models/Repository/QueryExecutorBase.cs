/*
 * Executes SQL text on the EQQuery database through whatever connection and parameter types a
 * subclass supplies. The three public calls all go through Run. Run resolves the connection string
 * from its name, opens a new connection, applies the optional timeout set earlier by
 * SetCommandTimeout, binds the arguments, runs the given work and clears the parameters
 * afterwards. Reads gather every row of every result set that has columns. Each row is mapped by
 * reflection, either to a single converted value or to a new T whose properties match the column
 * names.
 */
using WelveRio.Models.IRepositoryHelpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Globalization;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Shared part of the query executors: opens a connection to the EQQuery database named by a
    /// connection string of Web.config, runs the command text with the caller's parameters and
    /// maps the rows. Each call opens and closes its own connection.
    /// </summary>
    public abstract class QueryExecutorBase : IQueryExecutor
    {
        private readonly string _connectionStringName;
        /// <summary>
        /// Null means the provider's default timeout; once SetCommandTimeout is called, every later
        /// command from this instance uses it.
        /// </summary>
        private int? _commandTimeout;

        protected QueryExecutorBase(string connectionStringName)
        {
            _connectionStringName = connectionStringName;
        }

        protected abstract DbConnection CreateConnection(string connectionString);

        protected abstract DbParameter CreateParameter(string name, object value);

        public void SetCommandTimeout(int seconds)
        {
            _commandTimeout = seconds;
        }

        /// <summary>
        /// Returns whatever count the provider's ExecuteNonQuery reports for the command.
        /// </summary>
        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        public List<T> ExecuteRawQuery<T>(string sql, params object[] parameters)
        {
            return Run(sql, parameters, command => Read<T>(command));
        }

        public List<T> ExecuteStoredProcedure<T>(string sql, params object[] parameters)
        {
            // The callers write the call itself as command text ("call pQQX (@a)",
            // "pQQX @a, @b"), so it runs as text like a raw query.
            return Run(sql, parameters, command => Read<T>(command));
        }

        /// <summary>
        /// The connection string as Web.config holds it; an Entity Framework string (metadata=...)
        /// gives its provider connection string.
        /// </summary>
        protected string GetConnectionString()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[_connectionStringName];
            // A missing entry and a blank value both throw. Since this runs per command, the error
            // appears on first use, not at construction.
            if (settings == null || string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                throw new ConfigurationErrorsException($"Connection string '{_connectionStringName}' is not configured.");
            }
            string connectionString = settings.ConnectionString;
            // Only a string naming a provider connection string, matched case-insensitively, is
            // treated as an Entity Framework string; plain ADO.NET strings are returned unchanged.
            if (connectionString.IndexOf("provider connection string", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                connectionString = new EntityConnectionStringBuilder(connectionString).ProviderConnectionString;
            }
            return connectionString;
        }

        private TResult Run<TResult>(string sql, object[] parameters, Func<DbCommand, TResult> work)
        {
            using (DbConnection connection = CreateConnection(GetConnectionString()))
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Always text, even when the call comes from ExecuteStoredProcedure.
                    command.CommandType = CommandType.Text;
                    if (_commandTimeout.HasValue)
                    {
                        command.CommandTimeout = _commandTimeout.Value;
                    }
                    AddParameters(command, parameters);
                    try
                    {
                        return work(command);
                    }
                    finally
                    {
                        // Frees the caller's parameter objects so they can be passed again.
                        command.Parameters.Clear();
                    }
                }
            }
        }

        private void AddParameters(DbCommand command, object[] parameters)
        {
            if (parameters == null)
            {
                return;
            }
            // Names come from the argument's index, not from a count of plain values. For (5,
            // someDbParameter, "x") the plain values become @p0 and @p2, and the DbParameter keeps
            // its own name.
            for (int i = 0; i < parameters.Length; i++)
            {
                DbParameter parameter = parameters[i] as DbParameter;
                if (parameter == null)
                {
                    // A plain value is bound by position as @p0, @p1, ...
                    parameter = CreateParameter("@p" + i.ToString(CultureInfo.InvariantCulture), parameters[i] ?? DBNull.Value);
                }
                command.Parameters.Add(parameter);
            }
        }

        private static List<T> Read<T>(DbCommand command)
        {
            var result = new List<T>();
            using (DbDataReader reader = command.ExecuteReader())
            {
                do
                {
                    // A call may return its rows after other statements, so every result set
                    // that has columns is read.
                    if (reader.FieldCount == 0)
                    {
                        // Inside a do-while, continue jumps to the NextResult test, so a set
                        // without columns is skipped rather than ending the read.
                        continue;
                    }
                    while (reader.Read())
                    {
                        // Rows from all result sets land in one list, each mapped as the same T.
                        result.Add(MapRow<T>(reader));
                    }
                }
                while (reader.NextResult());
            }
            return result;
        }

        private static T MapRow<T>(IDataRecord record)
        {
            Type type = typeof(T);
            // A simple or object T takes only the first column and ignores the rest.
            if (type == typeof(object) || IsSimple(type))
            {
                object value = record.IsDBNull(0) ? null : record.GetValue(0);
                return (T)ConvertValue(value, type);
            }

            // T needs a public parameterless constructor; properties with no matching column keep
            // their defaults.
            T item = Activator.CreateInstance<T>();
            for (int i = 0; i < record.FieldCount; i++)
            {
                // Column names match property names case-insensitively, so a column datatypeid
                // fills DataTypeId.
                PropertyInfo property = type.GetProperty(record.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // A NULL column leaves the property as constructed instead of assigning null.
                if (property == null || !property.CanWrite || record.IsDBNull(i))
                {
                    continue;
                }
                property.SetValue(item, ConvertValue(record.GetValue(i), property.PropertyType));
            }
            return item;
        }

        private static bool IsSimple(Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            return target.IsPrimitive || target.IsEnum || target == typeof(string) || target == typeof(decimal)
                || target == typeof(DateTime) || target == typeof(DateTimeOffset) || target == typeof(TimeSpan)
                || target == typeof(Guid) || target == typeof(byte[]);
        }

        private static object ConvertValue(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                // NULL becomes the default for a plain value type and null otherwise: int gives 0,
                // int? gives null, string gives null.
                return target.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            // Values already of the target type pass through unchanged, as does any value when the
            // target is object.
            if (target == typeof(object) || target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                // Strings parse by enum name, ignoring case; numbers map to the enum's underlying
                // value.
                return value is string ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, value);
            }
            if (target == typeof(Guid))
            {
                // A byte[] must hold the 16 bytes the Guid constructor needs; any other value is
                // formatted invariantly and parsed.
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (target == typeof(TimeSpan) && value is string)
            {
                return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            }
            if (target == typeof(DateTimeOffset) && value is DateTime)
            {
                // The DateTimeOffset constructor takes the offset from the DateTime's Kind: the
                // local offset unless the Kind is Utc.
                return new DateTimeOffset((DateTime)value);
            }
            // Remaining cases rely on IConvertible with the invariant culture; for example, a long
            // 5 read into an int property becomes 5.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
