/*
 * Declares MySQL setup steps: running a certificate procedure on a target database, checking a
 * configured connection string, and granting permission on a database by server, port and
 * credentials.
 */
using System.Configuration;

namespace WelveRio.Models.IRepositoryHelpers
{
    public interface IDatabaseRepositoryMySQLHelper
    {
        bool ExecuteCertificate(string server, string schema, string database, string userid, string password, string spCertificate, string targetDatabase, string path);
        bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings);
        bool GrantPermissionToMySQLDatabase(string server, string port, string database, string userid, string password);
    }
}
