using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;
using Npgsql;
using ValraRia.Helpers;
using ValraRia.Model;

namespace ValraRia.DataAccess
{
    /// <summary>
    /// Runs PostgreSQL commands, after SQLServerConnector. A call may name its own connection
    /// string (PostgreSQL reaches another database only through a new connection); without one
    /// the connector's own is used. Errors are kept in LastError, written to the window's log
    /// when the window is an IUserNotifier, and shown when asked.
    /// </summary>
    public class PostgreSQLConnector
    {
        private readonly string connectionString;
        private readonly IWin32Window window;
        private readonly bool isMetroUI;

        public PostgreSQLConnector(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public PostgreSQLConnector(string connectionString, IWin32Window myWindow, bool myIsMetroUI)
        {
            this.connectionString = connectionString;
            window = myWindow;
            isMetroUI = myIsMetroUI;
        }

        /// <summary>The message of the last failed call.</summary>
        public string LastError { get; private set; }

        private NpgsqlConnection Open(string connString)
        {
            var connection = new NpgsqlConnection(string.IsNullOrEmpty(connString) ? connectionString : connString);
            connection.Open();
            return connection;
        }

        private void ReportError(Exception ex, bool showMessage)
        {
            LastError = ex.Message;
            if (window is IUserNotifier user)
                user.UpdateLogs(new Log(ex.Message, LogType.Error, ex.ToString()), false);
            if (showMessage)
                Helper.ShowMessage(ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
        }

        /// <summary>
        /// True when the connection opens. A failure is shown by its cause: wrong password
        /// (SQLSTATE 28P01), unknown user (28000), unreachable host, or another connection error
        /// (08001).
        /// </summary>
        public bool CheckConnection(bool showMessage = true)
        {
            try
            {
                using (Open(null))
                    return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                if (showMessage)
                {
                    string message;
                    var postgres = ex as PostgresException;
                    if (postgres != null && postgres.SqlState == "28P01")
                        message = Properties.Resources._28P01_InvalidPostgreSQLPass;
                    else if (postgres != null && postgres.SqlState == "28000")
                        message = Properties.Resources._28000_InvalidPostgreSQLUsername;
                    else if (ex is SocketException || ex.InnerException is SocketException)
                        message = Properties.Resources.SocketException_InvalidPostgreSQLHostName;
                    else
                        message = Properties.Resources._08001_InvalidPostgreSQLPort;
                    Helper.ShowMessage(message + Environment.NewLine + ex.Message, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window, isMetroUI);
                }
                return false;
            }
        }

        /// <summary>Opens and closes the connection; false (with a message) when it cannot open.</summary>
        public bool CloseConnectionString()
        {
            NpgsqlConnection.ClearAllPools();
            return CheckConnection(true);
        }

        /// <summary>The rows of the query; an empty table when it fails.</summary>
        public DataTable ExecuteQuery(string query, string connString = null, bool showMessage = false)
        {
            var result = new DataTable();
            try
            {
                using (NpgsqlConnection connection = Open(connString))
                using (var command = new NpgsqlCommand(query, connection))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    result.Load(reader);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
            }
            return result;
        }

        /// <summary>The number of rows changed; -1 when the statement fails.</summary>
        public int ExecuteNonQuery(string query, string connString = null, List<NpgsqlParameter> parameters = null, bool showMessage = false)
        {
            try
            {
                using (NpgsqlConnection connection = Open(connString))
                using (var command = new NpgsqlCommand(query, connection))
                {
                    if (parameters != null)
                        command.Parameters.AddRange(parameters.ToArray());
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
                return -1;
            }
        }

        /// <summary>
        /// CALLs the procedure with its parameters in named notation (label => value); 1 when the
        /// call succeeds, 0 when it fails.
        /// </summary>
        public int ExecuteProcedure(ProcedureModel procedure, string connString = null, bool showMessage = false)
        {
            try
            {
                using (NpgsqlConnection connection = Open(connString))
                using (var command = new NpgsqlCommand { Connection = connection })
                {
                    var arguments = new List<string>();
                    for (int i = 0; i < procedure.Params.Count; i++)
                    {
                        arguments.Add(procedure.Params[i].Label + " => @p" + i);
                        command.Parameters.AddWithValue("p" + i, procedure.Params[i].Value ?? DBNull.Value);
                    }
                    command.CommandText = "CALL " + procedure.Name + "(" + string.Join(", ", arguments) + ")";
                    command.ExecuteNonQuery();
                    return 1;
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
                return 0;
            }
        }

        /// <summary>Runs a script of one or more statements as one batch; false when it fails.</summary>
        public bool ExecuteScriptFile(string content, string connString = null, bool showMessage = false)
        {
            if (string.IsNullOrWhiteSpace(content))
                return true;
            try
            {
                using (NpgsqlConnection connection = Open(connString))
                using (var command = new NpgsqlCommand(content, connection))
                {
                    command.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, showMessage);
                return false;
            }
        }
    }
}
