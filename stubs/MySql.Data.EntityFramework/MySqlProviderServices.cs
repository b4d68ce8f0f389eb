// Replaces MySqlProviderServices of the MySql.Data.EntityFramework package (not served): EF6's
// provider services for MariaDB/MySQL. Queries, inserts, updates and deletes are written by the
// shared SqlGenerator; connections and commands are MySql.Data's.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using EF6Provider.Common;

namespace MySql.Data.MySqlClient
{
    public class MySqlProviderServices : DbProviderServices
    {
        private static readonly MySqlProviderServices instance = new MySqlProviderServices();
        // Built on first use: building it needs EF configuration, which may be what is creating this instance.
        private readonly System.Lazy<DbProviderManifest> manifest = new System.Lazy<DbProviderManifest>(StoreManifest.MySql);

        public static MySqlProviderServices Instance
        {
            get { return instance; }
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return CommandBuilder.Create(this, MySqlDialect.Instance, new MySqlCommand(), commandTree);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "5.7";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return manifest.Value;
        }
    }
}
