/*
 * Declares the management of SQL functions: listing built-in functions and categories, adding a
 * category, importing a function from an uploaded file, and reading, updating, changing the status
 * of or deleting an imported function. It also checks a function's usage and scans a database for
 * existing functions to import in bulk. Every call takes the acting userId.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface IManageFunctionRepository
    {
        GetFunctionsModel GetBuiltInFunctions(QueryModel model, string userId);
        GetFunctionCategoriesModel GetFunctionCategories(QueryModel model, string userId);
        ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFile(ImportFunctionBindingModel model, string userId);
        /// <summary>
        /// executeScript is optional and stays true unless the caller passes false.
        /// </summary>
        CreateImportedFunctionModel CreateImportedFunction(ImportFunctionBindingModel model, string userId, bool executeScript = true);
        GetImportedFunctionDetailModel GetDetailImportedFunction(int id, CommonPELRIMEXRequestModel model, string userId);
        UpdateImportedFunctionModel UpdateImportedFunction(ImportFunctionBindingModel model, string userId);
        CreateFunctionCategoryResponse AddFunctionCategory(CreateFunctionCategoryRequest model, string userId);
        bool UpdateFunctionStatus(ImportFunctionBindingModel model, string userId);
        FunctionUsageResponseModel GetFunctionUsage(int functionId, string userId);
        DeleteFunctionResponseModel DeleteImportedFunction(int functionId, string userId);
        ScanExistingFunctionsResponseModel ScanExistingFunctions(CommonPELRIMEXRequestModel model, string userId);
        BulkImportFunctionsResponseModel BulkImportExistingFunctions(BulkImportFunctionsRequest request, string userId);
    }
}
