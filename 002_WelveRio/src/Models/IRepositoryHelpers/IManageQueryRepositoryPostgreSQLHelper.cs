using System.Collections.Generic;

namespace WelveRio.Models.IRepositoryHelpers
{
    /// <summary>
    /// PostgreSQL helpers for calling a saved query's function.
    /// </summary>
    public interface IManageQueryRepositoryPostgreSQLHelper
    {
        /// <summary>
        /// Converts a parameter's text value for its declared data type. The result holds the
        /// converted value under "Value" and the NpgsqlDbType under "NpgsqlDbType".
        /// </summary>
        Dictionary<string, object> GetNpgsqlDbTypeAndValue(string dataType, string value);

        /// <summary>
        /// Argument names of the public function with the given name, in declaration order.
        /// </summary>
        List<string> GetFunctionParameters(string functionName);
    }
}
