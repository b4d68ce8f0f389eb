// Shared by the EF6 provider replacements EntityFramework6.Npgsql and MySql.Data.EntityFramework
// (neither package is served): the store types EF maps entity properties to, and back.
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace EF6Provider.Common
{
    internal sealed class StoreManifest : DbXmlEnabledProviderManifest
    {
        private const int UnboundedLength = 1073741823;

        /// <summary>Store type name per EDM kind; strings have a bounded and an unbounded name.</summary>
        private readonly string[,] typeNames;
        private readonly string boundedString;
        private readonly string unboundedString;

        private StoreManifest(string manifestXml, string[,] typeNames, string boundedString, string unboundedString)
            : base(XmlReader.Create(new StringReader(manifestXml)))
        {
            this.typeNames = typeNames;
            this.boundedString = boundedString;
            this.unboundedString = unboundedString;
        }

        public static StoreManifest PostgreSql()
        {
            return Create("PostgreSQL", new[,]
            {
                { "bool", "Boolean" }, { "tinyint", "Byte" }, { "int2", "Int16" }, { "int4", "Int32" }, { "int8", "Int64" },
                { "numeric", "Decimal" }, { "float4", "Single" }, { "float8", "Double" }, { "timestamp", "DateTime" },
                { "timestamptz", "DateTimeOffset" }, { "interval", "Time" }, { "uuid", "Guid" }, { "bytea", "Binary" }
            }, "varchar", "text", 10485760);
        }

        public static StoreManifest MySql()
        {
            return Create("MySQL", new[,]
            {
                { "bool", "Boolean" }, { "utinyint", "Byte" }, { "smallint", "Int16" }, { "int", "Int32" }, { "bigint", "Int64" },
                { "decimal", "Decimal" }, { "float", "Single" }, { "double", "Double" }, { "datetime", "DateTime" },
                { "timestamp", "DateTimeOffset" }, { "time", "Time" }, { "guid", "Guid" }, { "longblob", "Binary" }
            }, "varchar", "longtext", 65535);
        }

        private static StoreManifest Create(string name, string[,] types, string boundedString, string unboundedString, int maxLength)
        {
            var xml = new StringBuilder();
            xml.Append("<ProviderManifest Namespace=\"").Append(name).Append("\" xmlns=\"http://schemas.microsoft.com/ado/2006/04/edm/providermanifest\"><Types>");
            for (var i = 0; i < types.GetLength(0); i++)
            {
                xml.Append("<Type Name=\"").Append(types[i, 0]).Append("\" PrimitiveTypeKind=\"").Append(types[i, 1]).Append("\">");
                if (types[i, 1] == "Decimal")
                    xml.Append("<FacetDescriptions><Precision Minimum=\"1\" Maximum=\"65\" DefaultValue=\"18\" Constant=\"false\" />")
                       .Append("<Scale Minimum=\"0\" Maximum=\"30\" DefaultValue=\"2\" Constant=\"false\" /></FacetDescriptions>");
                if (types[i, 1] == "DateTime" || types[i, 1] == "DateTimeOffset" || types[i, 1] == "Time")
                    xml.Append("<FacetDescriptions><Precision Minimum=\"0\" Maximum=\"6\" DefaultValue=\"6\" Constant=\"false\" /></FacetDescriptions>");
                if (types[i, 1] == "Binary")
                    xml.Append("<FacetDescriptions><MaxLength DefaultValue=\"2147483647\" Constant=\"true\" />")
                       .Append("<FixedLength DefaultValue=\"false\" Constant=\"true\" /></FacetDescriptions>");
                xml.Append("</Type>");
            }
            xml.Append("<Type Name=\"").Append(boundedString).Append("\" PrimitiveTypeKind=\"String\"><FacetDescriptions>")
               .Append("<MaxLength Minimum=\"1\" Maximum=\"").Append(maxLength).Append("\" DefaultValue=\"").Append(maxLength).Append("\" Constant=\"false\" />")
               .Append("<Unicode DefaultValue=\"true\" Constant=\"true\" /><FixedLength DefaultValue=\"false\" Constant=\"true\" /></FacetDescriptions></Type>");
            xml.Append("<Type Name=\"").Append(unboundedString).Append("\" PrimitiveTypeKind=\"String\"><FacetDescriptions>")
               .Append("<MaxLength DefaultValue=\"").Append(UnboundedLength).Append("\" Constant=\"true\" />")
               .Append("<Unicode DefaultValue=\"true\" Constant=\"true\" /><FixedLength DefaultValue=\"false\" Constant=\"true\" /></FacetDescriptions></Type>");
            // The manifest declares no store functions, while the EF6 providers for PostgreSQL and
            // MySQL list the database's functions in their manifests so that queries can call
            // them.
            xml.Append("</Types><Functions /></ProviderManifest>");
            return new StoreManifest(xml.ToString(), types, boundedString, unboundedString);
        }

        private PrimitiveType StoreType(string name)
        {
            return GetStoreTypes().First(t => t.Name == name);
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = SqlDialect.KindOf(edmType);
            Facet facet;
            switch (kind)
            {
                case PrimitiveTypeKind.String:
                    // Only MaxLength is read here: the Unicode and FixedLength facets are ignored,
                    // so a fixed-length or non-Unicode string property still maps to the
                    // variable-length Unicode type, where the real providers give fixed-length
                    // strings a char type.
                    if (edmType.Facets.TryGetValue("MaxLength", false, out facet) && !facet.IsUnbounded && facet.Value != null
                        && (int)facet.Value <= StoreType(boundedString).FacetDescriptions.First(f => f.FacetName == "MaxLength").MaxValue)
                        return TypeUsage.CreateStringTypeUsage(StoreType(boundedString), true, false, (int)facet.Value);
                    return TypeUsage.CreateStringTypeUsage(StoreType(unboundedString), true, false);
                case PrimitiveTypeKind.Decimal:
                    Facet precision, scale;
                    if (edmType.Facets.TryGetValue("Precision", false, out precision) && precision.Value is byte
                        && edmType.Facets.TryGetValue("Scale", false, out scale) && scale.Value is byte)
                        return TypeUsage.CreateDecimalTypeUsage(StoreType(NameOf(kind)), (byte)precision.Value, (byte)scale.Value);
                    return TypeUsage.CreateDecimalTypeUsage(StoreType(NameOf(kind)), 18, 2);
                case PrimitiveTypeKind.Binary:
                    return TypeUsage.CreateBinaryTypeUsage(StoreType(NameOf(kind)), false);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(StoreType(NameOf(kind)));
            }
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var kind = ((PrimitiveType)storeType.EdmType).PrimitiveTypeKind;
            var edm = PrimitiveType.GetEdmPrimitiveType(kind);
            Facet facet;
            switch (kind)
            {
                case PrimitiveTypeKind.String:
                    if (storeType.EdmType.Name == boundedString && storeType.Facets.TryGetValue("MaxLength", false, out facet) && facet.Value is int)
                        return TypeUsage.CreateStringTypeUsage(edm, true, false, (int)facet.Value);
                    return TypeUsage.CreateStringTypeUsage(edm, true, false);
                case PrimitiveTypeKind.Decimal:
                    Facet precision, scale;
                    if (storeType.Facets.TryGetValue("Precision", false, out precision) && precision.Value is byte
                        && storeType.Facets.TryGetValue("Scale", false, out scale) && scale.Value is byte)
                        return TypeUsage.CreateDecimalTypeUsage(edm, (byte)precision.Value, (byte)scale.Value);
                    return TypeUsage.CreateDecimalTypeUsage(edm);
                case PrimitiveTypeKind.Binary:
                    return TypeUsage.CreateBinaryTypeUsage(edm, false);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        private string NameOf(PrimitiveTypeKind kind)
        {
            var kindName = kind.ToString();
            for (var i = 0; i < typeNames.GetLength(0); i++)
                if (typeNames[i, 1] == kindName)
                    return typeNames[i, 0];
            throw new NotSupportedException("No store type for " + kindName + ".");
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // The Npgsql and MySQL EF6 provider manifests return their store schema definition and
            // mapping XML here; this one has neither, so any request for store schema information
            // ends in this exception rather than a reader.
            throw new ProviderIncompatibleException("The provider has no store schema information (" + informationType + ").");
        }

        public override bool SupportsEscapingLikeArgument(out char escapeCharacter)
        {
            escapeCharacter = '\\';
            return true;
        }

        public override string EscapeLikeArgument(string argument)
        {
            return argument.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        public override bool SupportsInExpression()
        {
            return true;
        }
    }

    /// <summary>Builds the command for a command tree: SQL text and the tree's parameters.</summary>
    internal static class CommandBuilder
    {
        public static DbCommandDefinition Create(DbProviderServices services, SqlDialect dialect, System.Data.Common.DbCommand command, System.Data.Entity.Core.Common.CommandTrees.DbCommandTree tree)
        {
            foreach (var parameter in tree.Parameters)
                SqlGenerator.AddParameter(command, parameter.Key, parameter.Value, null);
            command.CommandText = new SqlGenerator(dialect, command).Generate(tree);
            return services.CreateCommandDefinition(command);
        }
    }
}
