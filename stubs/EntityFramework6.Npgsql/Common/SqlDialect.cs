// Shared by the EF6 provider replacements EntityFramework6.Npgsql and MySql.Data.EntityFramework
// (neither package is served): what differs between PostgreSQL and MariaDB/MySQL SQL.
using System;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;

namespace EF6Provider.Common
{
    internal abstract class SqlDialect
    {
        public abstract string QuoteIdentifier(string name);
        public abstract string StringLiteral(string value);
        public abstract string BooleanLiteral(bool value);
        /// <summary>Table reference for an entity set (schema and table name).</summary>
        public abstract string TableName(EntitySetBase set);
        /// <summary>The type name for CAST(x AS type).</summary>
        public abstract string CastType(TypeUsage type);
        public abstract string Concat(string left, string right);
        public abstract string StringLength(string value);
        /// <summary>1-based position of target in value, 0 when absent.</summary>
        public abstract string IndexOf(string target, string value);
        public abstract string DatePart(string part, string value);
        public abstract string AddInterval(string value, string count, string unit);
        public abstract string DateDiff(string unit, string from, string to);
        public abstract string CurrentDateTime { get; }
        public abstract string CurrentUtcDateTime { get; }
        public abstract string TruncateTime(string value);
        public abstract string NewGuid { get; }
        public abstract string FromDual { get; }
        /// <summary>An aggregate's result as the type EF expects (COUNT and SUM widen otherwise).</summary>
        public abstract string AggregateResult(string sql, TypeUsage resultType);
        /// <summary>SQL text of a "Returning" query after INSERT/UPDATE: a suffix (PostgreSQL
        /// RETURNING) or a following SELECT (MySQL).</summary>
        public abstract bool ReturningClause { get; }
        public abstract string LastInsertId { get; }
        public abstract string LateralJoin(bool outer);
        public abstract bool SupportsLateral { get; }

        public static PrimitiveTypeKind KindOf(TypeUsage type)
        {
            var primitive = type.EdmType as PrimitiveType;
            if (primitive != null)
                return primitive.PrimitiveTypeKind;
            var enumType = type.EdmType as EnumType;
            if (enumType != null)
                return enumType.UnderlyingType.PrimitiveTypeKind;
            throw new NotSupportedException("Type " + type.EdmType.FullName + " is not a primitive type.");
        }

        public static string IntegerLiteral(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class PostgreSqlDialect : SqlDialect
    {
        public static readonly PostgreSqlDialect Instance = new PostgreSqlDialect();

        public override string QuoteIdentifier(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
        public override string StringLiteral(string value) { return "'" + value.Replace("'", "''") + "'"; }
        public override string BooleanLiteral(bool value) { return value ? "TRUE" : "FALSE"; }

        public override string TableName(EntitySetBase set)
        {
            var table = set.Table ?? set.Name;
            return string.IsNullOrEmpty(set.Schema) ? QuoteIdentifier(table) : QuoteIdentifier(set.Schema) + "." + QuoteIdentifier(table);
        }

        public override string CastType(TypeUsage type)
        {
            switch (KindOf(type))
            {
                case PrimitiveTypeKind.Boolean: return "boolean";
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Int32: return "integer";
                case PrimitiveTypeKind.Int64: return "bigint";
                case PrimitiveTypeKind.Decimal: return "numeric";
                case PrimitiveTypeKind.Double: return "double precision";
                case PrimitiveTypeKind.Single: return "real";
                case PrimitiveTypeKind.String: return "text";
                case PrimitiveTypeKind.DateTime: return "timestamp";
                case PrimitiveTypeKind.DateTimeOffset: return "timestamptz";
                case PrimitiveTypeKind.Time: return "interval";
                case PrimitiveTypeKind.Guid: return "uuid";
                case PrimitiveTypeKind.Binary: return "bytea";
                default: throw new NotSupportedException("No PostgreSQL type for " + type.EdmType.Name);
            }
        }

        public override string Concat(string left, string right) { return "(" + left + " || " + right + ")"; }
        public override string StringLength(string value) { return "CAST(char_length(" + value + ") AS integer)"; }
        public override string IndexOf(string target, string value) { return "CAST(strpos(" + value + ", " + target + ") AS integer)"; }
        public override string DatePart(string part, string value)
        {
            return part == "second"
                ? "CAST(floor(EXTRACT(SECOND FROM " + value + ")) AS integer)"
                : "CAST(EXTRACT(" + part.ToUpperInvariant() + " FROM " + value + ") AS integer)";
        }
        public override string AddInterval(string value, string count, string unit)
        {
            return "(" + value + " + (" + count + ") * INTERVAL '1 " + unit + "')";
        }
        public override string DateDiff(string unit, string from, string to)
        {
            switch (unit)
            {
                case "day": return "(CAST(" + to + " AS date) - CAST(" + from + " AS date))";
                case "month": return "CAST((EXTRACT(YEAR FROM " + to + ") - EXTRACT(YEAR FROM " + from + ")) * 12 + EXTRACT(MONTH FROM " + to + ") - EXTRACT(MONTH FROM " + from + ") AS integer)";
                case "year": return "CAST(EXTRACT(YEAR FROM " + to + ") - EXTRACT(YEAR FROM " + from + ") AS integer)";
                case "hour": return "CAST(floor(EXTRACT(EPOCH FROM (date_trunc('hour', " + to + ") - date_trunc('hour', " + from + "))) / 3600) AS integer)";
                case "minute": return "CAST(floor(EXTRACT(EPOCH FROM (date_trunc('minute', " + to + ") - date_trunc('minute', " + from + "))) / 60) AS integer)";
                default: return "CAST(floor(EXTRACT(EPOCH FROM (date_trunc('second', " + to + ") - date_trunc('second', " + from + ")))) AS integer)";
            }
        }
        public override string CurrentDateTime { get { return "LOCALTIMESTAMP"; } }
        public override string CurrentUtcDateTime { get { return "(now() AT TIME ZONE 'UTC')"; } }
        public override string TruncateTime(string value) { return "date_trunc('day', " + value + ")"; }
        public override string NewGuid { get { return "gen_random_uuid()"; } }
        public override string FromDual { get { return ""; } }
        public override string AggregateResult(string sql, TypeUsage resultType) { return "CAST(" + sql + " AS " + CastType(resultType) + ")"; }
        public override bool ReturningClause { get { return true; } }
        public override string LastInsertId { get { return null; } }
        public override string LateralJoin(bool outer) { return outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"; }
        public override bool SupportsLateral { get { return true; } }
    }

    internal sealed class MySqlDialect : SqlDialect
    {
        public static readonly MySqlDialect Instance = new MySqlDialect();

        public override string QuoteIdentifier(string name) { return "`" + name.Replace("`", "``") + "`"; }
        public override string StringLiteral(string value) { return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'"; }
        public override string BooleanLiteral(bool value) { return value ? "TRUE" : "FALSE"; }

        // The database comes from the connection; the model's schema ("dbo" by default) is not a MySQL database.
        public override string TableName(EntitySetBase set) { return QuoteIdentifier(set.Table ?? set.Name); }

        public override string CastType(TypeUsage type)
        {
            switch (KindOf(type))
            {
                case PrimitiveTypeKind.Boolean:
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64: return "SIGNED";
                case PrimitiveTypeKind.Decimal: return "DECIMAL(65,30)";
                case PrimitiveTypeKind.Double:
                case PrimitiveTypeKind.Single: return "DOUBLE";
                case PrimitiveTypeKind.String:
                case PrimitiveTypeKind.Guid: return "CHAR";
                case PrimitiveTypeKind.DateTime:
                case PrimitiveTypeKind.DateTimeOffset: return "DATETIME(6)";
                case PrimitiveTypeKind.Time: return "TIME(6)";
                case PrimitiveTypeKind.Binary: return "BINARY";
                default: throw new NotSupportedException("No MySQL type for " + type.EdmType.Name);
            }
        }

        public override string Concat(string left, string right) { return "CONCAT(" + left + ", " + right + ")"; }
        public override string StringLength(string value) { return "CHAR_LENGTH(" + value + ")"; }
        public override string IndexOf(string target, string value) { return "LOCATE(" + target + ", " + value + ")"; }
        public override string DatePart(string part, string value) { return part.ToUpperInvariant() + "(" + value + ")"; }
        public override string AddInterval(string value, string count, string unit)
        {
            return "DATE_ADD(" + value + ", INTERVAL (" + count + ") " + unit.ToUpperInvariant() + ")";
        }
        public override string DateDiff(string unit, string from, string to)
        {
            return unit == "day"
                ? "DATEDIFF(" + to + ", " + from + ")"
                : "TIMESTAMPDIFF(" + unit.ToUpperInvariant() + ", " + from + ", " + to + ")";
        }
        public override string CurrentDateTime { get { return "NOW(6)"; } }
        public override string CurrentUtcDateTime { get { return "UTC_TIMESTAMP(6)"; } }
        public override string TruncateTime(string value) { return "CAST(DATE(" + value + ") AS DATETIME)"; }
        public override string NewGuid { get { return "UUID()"; } }
        public override string FromDual { get { return " FROM DUAL"; } }
        public override string AggregateResult(string sql, TypeUsage resultType)
        {
            switch (KindOf(resultType))
            {
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Byte: return "CAST(" + sql + " AS SIGNED)";
                default: return sql;
            }
        }
        public override bool ReturningClause { get { return false; } }
        public override string LastInsertId { get { return "LAST_INSERT_ID()"; } }
        public override string LateralJoin(bool outer) { return outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"; }
        public override bool SupportsLateral { get { return false; } }
    }
}
