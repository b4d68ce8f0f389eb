/*
 * Request and response shapes for imported database functions: importing a script (uploaded as
 * bytes, with its parameter list), categories, bulk import, listing, detail, update, usage lookup,
 * deletion answers and scanning a database for existing functions. Every type is a plain property
 * bag with no logic. FunctionArgument is the parameter shape shared by the import, detail, scan
 * and bulk models, and also by FunctionParserResult and SqlScriptText.BuildSignature, which turn a
 * parsed script into a call signature. Counts and flags such as TotalUsageCount, ParameterCount
 * and CanDelete are stored values: nothing in these classes derives them from the lists next to
 * them.
 */
using System;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    #region Binding Model
    /// <summary>
    /// The import request describes its parameters with FunctionParamImportedBindingModel rather
    /// than FunctionArgument, so it carries names, types and the required flag, but no data type or
    /// order.
    /// </summary>
    public class ImportFunctionBindingModel
    {
        public int FunctionId { get; set; }
        public string FunctionName { get; set; }
        public string FunctionDescr { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// A global function is usable from every database; otherwise UsingDatabaseId names its
        /// database.
        /// </summary>
        public bool IsGlobalFunction { get; set; }
        /// <summary>
        /// Nullable, so a global function can be sent without any database id.
        /// </summary>
        public int? UsingDatabaseId { get; set; }
        /// <summary>
        /// The function script file as uploaded.
        /// </summary>
        public byte[] Data { get; set; }
        public List<int> FunctionCategoryIds { get; set; }
        public List<FunctionParamImportedBindingModel> FunctionParamInfos { get; set; }
    }

    /// <summary>
    /// ParamName here corresponds to ParameterName on FunctionArgument and FunctionParameter. The
    /// names differ, so any mapping between these types has to be written out by hand.
    /// </summary>
    public class FunctionParamImportedBindingModel
    {
        public string ParamName { get; set; }
        public string ParameterType { get; set; }
        public bool IsRequired { get; set; }
    }

    public class CreateFunctionCategoryRequest
    {
        public string FunctionCategory { get; set; }
    }

    /// <summary>
    /// Each ImportedFunctionInfoModel carries its own IsGlobalFunction and UsingDatabaseId, so one
    /// bulk request can mix global functions with functions bound to different databases.
    /// </summary>
    public class BulkImportFunctionsRequest
    {
        public List<ImportedFunctionInfoModel> Functions { get; set; }
    }
    #endregion

    #region View Model
    /// <summary>
    /// The same paging shape as the other list models: Data holds only the current page, and
    /// TotalItems counts the whole list.
    /// </summary>
    public class GetFunctionsModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetFunctionModel> Data { get; set; }
    }

    public class GetFunctionModel
    {
        public int FunctionId { get; set; }
        public string FunctionName { get; set; }
        public string Description { get; set; }
        public string Scope { get; set; }
        public string DatabaseTypes { get; set; }
        public List<string> Categories { get; set; }
        public List<int> FunctionCategoryIds { get; set; }
        /// <summary>
        /// FunctionParameter has no ParameterOrder, so in this list a parameter's position rests
        /// only on its place in the list.
        /// </summary>
        public List<FunctionParameter> ParameterTypes { get; set; }
        public string WrapperTemplate { get; set; }
        public bool IsScalar { get; set; }
        public bool IsActive { get; set; }
        public string SQLCatalog { get; set; }
        public string SQLSchema { get; set; }
        public bool IsGlobalFunction { get; set; }
        public int? DatabaseId { get; set; }
        public string DatabaseName { get; set; }
        /// <summary>
        /// Filled from the database's own catalog after the list is read.
        /// </summary>
        public string ReturnType { get; set; }
    }

    /// <summary>
    /// The same four fields as FunctionArgument, but without ParameterOrder.
    /// </summary>
    public class FunctionParameter
    {
        public string ParameterName { get; set; }
        public string DataType { get; set; }
        public string ParameterType { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// SqlScriptText.BuildSignature reads only ParameterName and puts ":" before it. For example,
    /// function f with arguments "id" and "name" gives "f(:id, :name)". A name that already starts
    /// with ":" would therefore appear doubled in the signature.
    /// </summary>
    public class FunctionArgument
    {
        public string ParameterName { get; set; }
        public string DataType { get; set; }
        public string ParameterType { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// 1-based position among the function's input parameters.
        /// </summary>
        public int ParameterOrder { get; set; }
    }

    /// <summary>
    /// One row of the catalog query that reads the return type of functions.
    /// </summary>
    public class FunctionReturnTypeResult
    {
        /// <summary>
        /// FunctionName is the join key: the catalog query returns it alongside the type it read.
        /// </summary>
        public string FunctionName { get; set; }
        public string ReturnType { get; set; }
    }

    public class GetFunctionCategoriesModel
    {
        public int TotalItems { get; set; }
        public int ItemPerPage { get; set; }
        public int CurrentPage { get; set; }
        public List<GetFunctionCategoryModel> Data { get; set; }
    }

    public class GetFunctionCategoryModel
    {
        public int FunctionCategoryId { get; set; }
        public string FunctionCategory { get; set; }
    }

    public class CreateFunctionCategoryResponse
    {
        public int FunctionCategoryId { get; set; }
        public string FunctionCategory { get; set; }
    }

    /// <summary>
    /// The entry type of BulkImportFunctionsRequest. FunctionContent holds the script text, and
    /// HasWarning marks an entry whose WarningMessage holds the text to show.
    /// </summary>
    public class ImportedFunctionInfoModel
    {
        public string FunctionName { get; set; }
        public string FunctionDescr { get; set; }
        public string FunctionContent { get; set; }
        public List<FunctionArgument> FunctionArguments { get; set; }
        public bool HasWarning { get; set; }
        public string WarningMessage { get; set; }
        public bool IsGlobalFunction { get; set; }
        public int? UsingDatabaseId { get; set; }
    }

    public class CreateImportedFunctionModel
    {
        public int FunctionId { get; set; }
    }

    public class GetImportedFunctionDetailModel
    {
        public int FunctionId { get; set; }
        public string FunctionName { get; set; }
        public List<GetFunctionCategoryModel> Categories { get; set; }
        public bool IsActive { get; set; }
        public string FunctionContent { get; set; }
        public string FunctionDescr { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public List<FunctionArgument> FunctionArguments { get; set; }
        public List<FunctionUsageModel> UsedInViews { get; set; }
        public List<FunctionUsageModel> UsedInQueries { get; set; }
        public int? DatabaseId { get; set; }
        public string DatabaseName { get; set; }
        public bool IsGlobalFunction { get; set; }
        public string SQLCatalog { get; set; }
        public string SQLSchema { get; set; }
    }

    /// <summary>
    /// Repeats the detail fields of GetImportedFunctionDetailModel and adds IsSuccess, but has no
    /// database, scope, catalog or schema fields. Those values are therefore not part of an update
    /// answer.
    /// </summary>
    public class UpdateImportedFunctionModel
    {
        public bool IsSuccess { get; set; }
        public int FunctionId { get; set; }
        public string FunctionName { get; set; }
        public List<GetFunctionCategoryModel> Categories { get; set; }
        public bool IsActive { get; set; }
        public string FunctionContent { get; set; }
        public string FunctionDescr { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public List<FunctionArgument> FunctionArguments { get; set; }
        public List<FunctionUsageModel> UsedInViews { get; set; }
        public List<FunctionUsageModel> UsedInQueries { get; set; }
    }

    /// <summary>
    /// A view or query that uses a function.
    /// </summary>
    public class FunctionUsageModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string UsageType { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
    }

    /// <summary>
    /// TotalUsageCount is a stored figure; nothing in this class sums it from UsedInViews and
    /// UsedInQueries.
    /// </summary>
    public class FunctionUsageResponseModel
    {
        public int FunctionId { get; set; }
        public string FunctionName { get; set; }
        public int? DatabaseId { get; set; }
        public string DatabaseName { get; set; }
        public List<FunctionUsageModel> UsedInViews { get; set; }
        public List<FunctionUsageModel> UsedInQueries { get; set; }
        public int TotalUsageCount { get; set; }
    }

    /// <summary>
    /// IsSuccess, CanDelete and UsageCount are independent properties, so whoever builds the answer
    /// decides how they agree. For example, one answer can report a refusal together with the usage
    /// count that caused it.
    /// </summary>
    public class DeleteFunctionResponseModel
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public bool CanDelete { get; set; }
        public int UsageCount { get; set; }
    }

    /// <summary>
    /// TotalDiscovered and AlreadyImported are plain counts set separately from
    /// DiscoveredFunctions; nothing here ties either one to the list's Count.
    /// </summary>
    public class ScanExistingFunctionsResponseModel
    {
        public List<ScannedFunctionModel> DiscoveredFunctions { get; set; }
        public int TotalDiscovered { get; set; }
        public int AlreadyImported { get; set; }
    }

    /// <summary>
    /// A function found in the database that can be imported.
    /// </summary>
    public class ScannedFunctionModel
    {
        public string FunctionName { get; set; }
        public string Schema { get; set; }
        public string Catalog { get; set; }
        public int ParameterCount { get; set; }
        public string ReturnType { get; set; }
        public string Definition { get; set; }
        public List<FunctionArgument> Parameters { get; set; }
        public bool IsSelected { get; set; }
        public bool IsGlobalScope { get; set; }
    }

    /// <summary>
    /// FailedFunctions and ErrorMessages are two separate lists. Nothing in this class pairs an
    /// entry of one with an entry of the other, or ties either one to FailedCount.
    /// </summary>
    public class BulkImportFunctionsResponseModel
    {
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public List<string> FailedFunctions { get; set; }
        public List<string> ErrorMessages { get; set; }
    }
    #endregion
}
