using System.Collections.Generic;

namespace WelveRio.Models.IRepositoryHelpers
{
    /// <summary>
    /// Runs SQL text on the EQQuery database of the configured system. Parameters are the
    /// provider's own parameter objects (SqlParameter, MySqlParameter, NpgsqlParameter) or plain
    /// values, which are bound in order as @p0, @p1, ...
    /// </summary>
    public interface IQueryExecutor
    {
        /// <summary>
        /// Command timeout in seconds for the commands that follow; 0 waits without limit.
        /// </summary>
        void SetCommandTimeout(int seconds);

        /// <summary>
        /// Runs a statement and returns the number of rows it affected.
        /// </summary>
        int ExecuteNonQuery(string sql, params object[] parameters);

        /// <summary>
        /// Runs a query and maps each row to T: a simple T takes the first column, any other T
        /// gets its properties filled from the columns of the same name.
        /// </summary>
        List<T> ExecuteRawQuery<T>(string sql, params object[] parameters);

        /// <summary>
        /// Runs a procedure call written as command text (for example "call pQQX (@a)") and maps
        /// the rows it returns as ExecuteRawQuery does.
        /// </summary>
        List<T> ExecuteStoredProcedure<T>(string sql, params object[] parameters);
    }
}
