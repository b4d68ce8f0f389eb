/*
 * Stores the SQL Server context factory and helper services of the partial MSSQL repository, and
 * checks a saved query's parameter list. The check first reads the names of data types whose
 * ExcelOK is false, through a short-lived context. It then walks the parameters in list order. The
 * first broken rule throws a plain Exception with a user-facing message, and true comes back only
 * when every parameter passes.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.IRepositoryHelpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// The services the other pieces of the MSSQL saved-query repository use, and the parameter
    /// list check they call before saving.
    /// </summary>
    public partial class ManageQueryRepositoryMSSQL : ManageQueryRepositoryBase
    {
        /// <summary>
        /// ValidateParameterList creates and disposes one context from this factory per call.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        private readonly IUtilityWrapper _utilityWrapper;
        private readonly IQueryExecutor _executor;
        private readonly ILicenseHelperWrapper _licenseHelperWrapper;

        public ManageQueryRepositoryMSSQL(ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext, IUtilityWrapper utilityWrapper, IQueryExecutor executor, ILicenseHelperWrapper licenseHelperWrapper)
        {
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            _utilityWrapper = utilityWrapper;
            _executor = executor;
            _licenseHelperWrapper = licenseHelperWrapper;
        }

        /// <summary>
        /// A parameter needs a type; a list parameter (ListInclude/ListExclude) needs minimum and
        /// maximum entries, the maximum within Control:ParameterListTypeLimit, and a column whose
        /// data type can be exported to Excel. The first rule broken throws with its message.
        /// </summary>
        private bool ValidateParameterList(List<QueryParameterListBindingModel> model)
        {
            // A null from the setting read becomes 6. With limit 6, a list parameter asking for
            // MaxEntries 8 fails below.
            int maxDisplayListTypeLimit = AppSettingsHelper.GetSettingAsInt((AppSettingKey.Control_ParameterListTypeLimit), 6) ?? 6;
            List<string> nonExcelDataTypes;
            // The type names are loaded and the context disposed before the loop, so this query
            // runs once per call, even for an empty list or one with no list parameters.
            using (var context = _sQLServerPELRIMEXDbContext.Create())
            {
                nonExcelDataTypes = context.tQQSQLDataTypes.Where(a => a.ExcelOK == false).Select(a => a.DataType).ToList();
            }

            foreach (var item in model)
            {
                var columnName = item.ColumnName;
                // Applies to every parameter; after this check ParamType is known to be non-null.
                if (string.IsNullOrEmpty(item.ParamType))
                {
                    throw new Exception($"You must supply value for the selection {columnName}. Your work cannot be saved or processed without it.");
                }
                // Exact, case-sensitive match against the two enum descriptions; any other type
                // skips the remaining checks.
                if (item.ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListInclude))
                    || item.ParamType.Equals(Utility.GetEnumDescription(Constants.ConditionType.ListExclude)))
                {
                    if (!item.MaxEntries.HasValue)
                    {
                        throw new Exception($"Maximum entries of parameter {columnName} cannot be empty.");
                    }
                    if (!item.MinRequired.HasValue)
                    {
                        throw new Exception($"Minimum required of parameter {columnName} cannot be empty.");
                    }
                    // Both values are present by now. Min 3 with Max 2 throws here, while equal
                    // values such as 2 and 2 pass.
                    if (item.MaxEntries.Value < item.MinRequired.Value)
                    {
                        throw new Exception($"Maximum entries value of parameter {columnName} cannot less than Minimum required value.");
                    }
                    if (item.MaxEntries.Value > maxDisplayListTypeLimit)
                    {
                        throw new Exception($"You specified Max entries of {item.MaxEntries} for {columnName} list. The maximum you can specify is {maxDisplayListTypeLimit}.");
                    }
                    // Throws when IsDataType contains any of the non-Excel type names read above.
                    if (nonExcelDataTypes.Any(item.IsDataType.Contains))
                    {
                        throw new Exception($"{columnName} contain(s) a type of data that cannot be exported to Excel. Please remove this column from your parameter list.");
                    }
                }
            }
            return true;
        }
    }
}
