/*
 * Declares a factory that builds a PostgreSQLDataAccess from a connection string.
 */
using ValraRia.DataAccess;
using System.Windows.Forms;

namespace ValraRia.Model
{
    public interface IDataAccess
    {
        PostgreSQLDataAccess CreatePostgreSQLDataAccess(string connectionString, bool isMetroUI);
    }
}
