using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using ValraRia.Model;

namespace ValraRia.DataAccess
{
    /// <summary>
    /// Runs SQL Server commands on one SqlConnection. Each call opens the connection, runs its
    /// command and then closes it, and errors are shown in a message box or sent to the window's
    /// log.
    /// </summary>
    public class SQLServerConnector
    {
        private SqlConnection connection;

        private IWin32Window window;
        private bool isMetroUI;

        /// <summary>
        /// This overload leaves the connection null, so any method that opens a connection throws
        /// NullReferenceException.
        /// </summary>
        public SQLServerConnector()
        { }

        /// <summary>
        /// Initialize a connection object with all dependencies to show message based on the UI or pop up windows
        /// This is used to perform an action that does not need a connection
        /// </summary>
        /// <param name="myWindow"></param>
        /// <param name="myIsMetroUI"></param>
        public SQLServerConnector(IWin32Window myWindow, bool myIsMetroUI)
        {
            this.window = myWindow;
            this.isMetroUI = myIsMetroUI;
        }

        /// <summary>
        /// Initialize a connection object with just connection string
        /// This is used to perform an action doesn't need to show any messages
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        public SQLServerConnector(string connectionString)
        {
            this.connection = new SqlConnection(connectionString);
        }

        /// <summary>
        /// Initialize a connection object
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="myWindow">The parent window to show message</param>
        /// <param name="myIsMetroUI">Determine the metro UI or normal</param>
        public SQLServerConnector(string connectionString, IWin32Window myWindow, bool myIsMetroUI)
        {
            this.connection = new SqlConnection(connectionString);
            this.window = myWindow;
            this.isMetroUI = myIsMetroUI;
        }

        /// <summary>
        /// Open a new connection, all connection need to be opened before performing any SQL action and need to be closed when done
        /// </summary>
        /// <returns>True if success</returns>
        private bool OpenConnection()
        {
            try
            {
                // A connection that is not closed, including a broken one, is closed and opened
                // again so every call starts from a fresh state.
                if ((connection.State == ConnectionState.Closed))
                {
                    connection.Open();
                    return true;
                }
                else
                {
                    connection.Close();
                    connection.Open();
                    return true;
                }
            }
            catch (SqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Close all opened connection
        /// </summary>
        /// <returns>True if close success</returns>
        private bool CloseConnection()
        {
            try
            {
                connection.Close();
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the passed in connection string is OK by opening a new connection
        /// </summary>
        /// <returns>True or false, and also show message to the UI</returns>
        public bool CheckConnectionString(bool showMessage = true)
        {
            if (OpenConnection())
                return true;
            else
            {
                if (showMessage)
                    Helper.ShowMessage(string.Format(Properties.Resources.E001_TestConnectionFail, "MSSQL"),
                        Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
                return false;
            }
        }

        /// <summary>
        /// Close a connection if it is opened
        /// </summary>
        /// <returns>True or false, and also show message to the UI</returns>
        public bool CloseConnectionString()
        {
            // Returns true only when the connection can be opened and then closed again, so this
            // also tests the connection.
            if (OpenConnection())
            {
                CloseConnection();
                return true;
            }
            else
            {
                Helper.ShowMessage(string.Format(Properties.Resources.E001_TestConnectionFail, "MSSQL"),
                    Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
                return false;
            }
        }

        /// <summary>
        /// Adapt the data from SQL to C# object
        /// </summary>
        /// <param name="resultData">The output data table</param>
        /// <param name="query">SQL string</param>
        /// <returns>true if success</returns>
        public bool ExecuteReader(ref DataTable resultData, string query, SqlCommand sqlCommand)
        {
            bool result = false;
            try
            {
                if (OpenConnection())
                {
                    sqlCommand.Connection = connection;
                    sqlCommand.CommandText = query;

                    // Load reads every row into the table before the finally block closes the
                    // connection.
                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    resultData = new DataTable();
                    resultData.Load(reader);
                    result = true;
                }
            }
            catch (SqlException ex)
            {
                Helper.ShowMessage(ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
            }
            finally
            {
                if ((connection != null) && (connection.State != ConnectionState.Closed))
                {
                    CloseConnection();
                }
            }
            return result;
        }

        /// <summary>
        /// Excute non data return
        /// </summary>
        /// <param name="query">SQL string</param>
        /// <returns>true if success</returns>
        public bool ExecuteNonQuery(string query, SqlCommand sqlCommand, bool showMessage = true)
        {
            bool result = false;
            try
            {
                if (OpenConnection())
                {
                    sqlCommand.Connection = connection;
                    sqlCommand.CommandText = query;
                    sqlCommand.ExecuteNonQuery();
                    result = true;
                }
            }
            catch (SqlException ex)
            {
                // When the window implements IUserNotifier, the error is written to its log
                // whether or not a message box is shown.
                if (window is IUserNotifier)
                {
                    IUserNotifier user = (IUserNotifier)window;
                    user.UpdateLogs(new Log(ex.Message, LogType.Error, ex.ToString()), false);
                }

                if (showMessage)
                    Helper.ShowMessage(ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
            }
            finally
            {
                if ((connection != null) && (connection.State != ConnectionState.Closed))
                {
                    CloseConnection();
                }
            }
            return result;
        }

        /// <summary>
        /// Excute sql command which query scalar value (1 row 1 column)
        /// </summary>
        /// <param name="query"></param>
        /// <param name="sqlCommand"></param>
        /// <returns></returns>
        public object ExecuteScalar(string query, SqlCommand sqlCommand)
        {
            object result = null;
            try
            {
                if (OpenConnection())
                {
                    sqlCommand.Connection = connection;
                    sqlCommand.CommandText = query;
                    result = sqlCommand.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                if (window is IUserNotifier)
                {
                    IUserNotifier user = (IUserNotifier)window;
                    user.UpdateLogs(new Log(ex.Message, LogType.Error, ex.ToString()), false);
                }
                Helper.ShowMessage(ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
            }
            finally
            {
                if ((connection != null) && (connection.State != ConnectionState.Closed))
                {
                    CloseConnection();
                }
            }
            return result;
        }

        /// <summary>
        /// Executes a query that contains "GO" commands between the queries.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public bool ExecuteNonQueryWithGoCommand(string query, bool showMessage = true)
        {
            // Splits the script on lines that contain only GO. For example, "A\r\nGO\r\nB" gives
            // "A" and "B". A GO that is followed by text on the same line or is the first line is
            // not split.
            System.Text.RegularExpressions.Regex regex = new
                System.Text.RegularExpressions.Regex("\\r{0,1}\\nGO\\r{0,1}\\n{0,1}",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Singleline);
            // Each batch runs on the same open connection, so USE and session settings carry over
            // to later batches.
            bool result = true;
            string[] sqlText = regex.Split(query);
            try
            {
                if (OpenConnection())
                {
                    for (int i = 0; i < sqlText.Length; i++)
                    {
                        // Empty pieces are skipped, but pieces that hold only whitespace are still
                        // sent to the server.
                        if (sqlText[i] != string.Empty)
                        {
                            using (SqlCommand cmd = new SqlCommand(sqlText[i],
                            connection))
                            {
                                cmd.ExecuteNonQuery();
                                cmd.Dispose();
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                result = false;
                if (window is IUserNotifier)
                {
                    IUserNotifier user = (IUserNotifier)window;
                    user.UpdateLogs(new Log(ex.Message, LogType.Error, ex.ToString()), false);
                }
                if (showMessage)
                    Helper.ShowMessage(ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
                else
                    throw;
            }
            finally
            {
                if ((connection != null) && (connection.State != ConnectionState.Closed))
                {
                    CloseConnection();
                }
            }
            return result;
        }
    }
}
