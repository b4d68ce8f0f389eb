using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using ValraRia.Helpers;
using ValraRia.Model;

namespace ValraRia.DataAccess
{
    /// <summary>
    /// Runs MySQL commands on one MySqlConnection, after SQLServerConnector: each call opens the
    /// connection, runs its command and closes it again. Errors are written to the window's log
    /// when the window is an IUserNotifier, and shown in a message box when asked.
    /// </summary>
    public class MySQLConnector
    {
        private readonly MySqlConnection connection;
        private readonly IWin32Window window;
        private readonly bool isMetroUI;

        public MySQLConnector(string connectionString)
        {
            connection = new MySqlConnection(connectionString);
        }

        public MySQLConnector(string connectionString, IWin32Window myWindow, bool myIsMetroUI)
        {
            connection = new MySqlConnection(connectionString);
            window = myWindow;
            isMetroUI = myIsMetroUI;
        }

        /// <summary>The message of the last failed call.</summary>
        public string LastError { get; private set; }

        private bool OpenConnection()
        {
            if (connection.State != ConnectionState.Closed)
                connection.Close();
            connection.Open();
            return true;
        }

        private void CloseConnection()
        {
            if (connection.State != ConnectionState.Closed)
                connection.Close();
        }

        private void ReportError(Exception ex, bool showMessage)
        {
            LastError = ex.Message;
            if (window is IUserNotifier user)
                user.UpdateLogs(new Log(ex.Message, LogType.Error, ex.ToString()), false);
            if (showMessage)
                Helper.ShowMessage(ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
        }

        /// <summary>True when the connection opens; a failure is shown when showMessage.</summary>
        public bool CheckConnection(bool showMessage = true)
        {
            try
            {
                OpenConnection();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                if (showMessage)
                    Helper.ShowMessage(string.Format(Properties.Resources.E001_TestConnectionFail, "MySQL") + Environment.NewLine + ex.Message,
                        Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
                return false;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>Opens and closes the connection; false (with a message) when it cannot open.</summary>
        public bool CloseConnectionString()
        {
            return CheckConnection(true);
        }

        private MySqlCommand BuildCommand(string query, List<MySqlParameter> parameters)
        {
            var command = new MySqlCommand(query, connection);
            if (parameters != null)
                command.Parameters.AddRange(parameters.ToArray());
            return command;
        }

        /// <summary>The rows of the query; an empty table when it fails.</summary>
        public DataTable ExecuteQuery(string query, List<MySqlParameter> parameters = null, bool showMessage = true)
        {
            var result = new DataTable();
            try
            {
                OpenConnection();
                using (MySqlCommand command = BuildCommand(query, parameters))
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    result.Load(reader);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
            }
            finally
            {
                CloseConnection();
            }
            return result;
        }

        /// <summary>The number of rows changed; -1 when the statement fails.</summary>
        public int ExecuteNonQuery(string query, List<MySqlParameter> parameters = null, bool showMessage = true)
        {
            try
            {
                OpenConnection();
                using (MySqlCommand command = BuildCommand(query, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
                return -1;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Calls the stored procedure with its parameters bound by name (Label); 1 when the call
        /// succeeds, 0 when it fails.
        /// </summary>
        public int ExecuteProcedure(ProcedureModel procedure, bool showMessage = true)
        {
            try
            {
                OpenConnection();
                using (var command = new MySqlCommand(procedure.Name, connection) { CommandType = CommandType.StoredProcedure })
                {
                    foreach (ParameterModel parameter in procedure.Params)
                        command.Parameters.AddWithValue("@" + parameter.Label, parameter.Value ?? DBNull.Value);
                    command.ExecuteNonQuery();
                    return 1;
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
                return 0;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Runs a script of several statements (DELIMITER lines are honoured); false when a
        /// statement fails.
        /// </summary>
        public bool ExecuteScriptFile(string content, bool showMessage = false)
        {
            if (string.IsNullOrWhiteSpace(content))
                return true;
            try
            {
                OpenConnection();
                var script = new MySqlScript(connection, content);
                script.Execute();
                return true;
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
                return false;
            }
            finally
            {
                CloseConnection();
            }
        }
    }
}
