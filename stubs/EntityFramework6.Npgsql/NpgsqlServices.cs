// Replaces NpgsqlServices of the EntityFramework6.Npgsql package (not served): EF6's provider
// services for PostgreSQL. Queries, inserts, updates and deletes are written by Common/SqlGenerator;
// connections and commands are Npgsql's.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using EF6Provider.Common;

namespace Npgsql
{
    public class NpgsqlServices : DbProviderServices
    {
        private static readonly NpgsqlServices instance = new NpgsqlServices();
        // Built on first use: building it needs EF configuration, which may be what is creating this instance.
        private readonly System.Lazy<DbProviderManifest> manifest = new System.Lazy<DbProviderManifest>(StoreManifest.PostgreSql);

        public static NpgsqlServices Instance
        {
            get { return instance; }
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return CommandBuilder.Create(this, PostgreSqlDialect.Instance, NpgsqlFactory.Instance.CreateCommand(), commandTree);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "9.5";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return manifest.Value;
        }
    }
}
