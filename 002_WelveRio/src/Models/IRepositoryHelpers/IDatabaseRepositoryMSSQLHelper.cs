/*
 * Declares SQL Server setup steps: running a certificate procedure on a target database, checking
 * a configured connection string, and creating a user mapping from it.
 */
using System.Configuration;

namespace WelveRio.Models.IRepositoryHelpers
{
    public interface IDatabaseRepositoryMSSQLHelper
    {
        bool ExecuteCertificate(string server, string schema, string database, string userid, string password, string spCertificate, string targetDatabase, string path, string certPassword);
        bool CheckConnectionStringSettings(ConnectionStringSettings connectionStringSettings);
        void CreatePELRIMEXUserMapping(ConnectionStringSettings connectionStringSettings);
    }
}
