/*
 * Declares PostgreSQL setup steps: checking a configured connection string, running a certificate
 * procedure on a target database, and granting permission on a database by server, port and
 * credentials.
 */
using System.Configuration;

namespace WelveRio.Models.IRepositoryHelpers
{
    public interface IDatabaseRepositoryPostgreSQLHelper
    {
        bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings);
        bool ExecuteCertificate(string server, string schema, string database, string userid, string password, string spCertificate, string targetDatabase, string path);
        bool GrantPermissionToPostgreSQLDatabase(string server, string port, string database, string userid, string password);
    }
}
