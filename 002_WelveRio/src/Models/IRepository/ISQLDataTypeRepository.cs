/*
 * Lists the SQL data types that match a QueryModel.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface ISQLDataTypeRepository
    {
        GetSQLDataTypesViewModel GetDataTypes(QueryModel model);
    }
}
