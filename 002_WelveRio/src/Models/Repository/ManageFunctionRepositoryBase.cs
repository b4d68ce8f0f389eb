/*
 * Abstract base for function-management repositories that implements IManageFunctionRepository by
 * declaring all twelve members abstract. A concrete subclass must supply every one of them:
 * listing built-in functions and categories, importing, reading, updating and deleting imported
 * functions, reporting usage, and scanning or bulk-importing existing functions. Each member takes
 * the acting user's id as a string.
 */
using System.Web;
using WelveRio.Models.IRepository;
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.Repository
{
    public abstract class ManageFunctionRepositoryBase : IManageFunctionRepository
    {
        public abstract GetFunctionsModel GetBuiltInFunctions(QueryModel model, string userId);
        public abstract GetFunctionCategoriesModel GetFunctionCategories(QueryModel model, string userId);
        public abstract ImportedFunctionInfoModel GetImportFunctionInfoFromUploadFile(ImportFunctionBindingModel model, string userId);
        /// <summary>
        /// executeScript defaults to true, so a caller that leaves it out passes true.
        /// </summary>
        public abstract CreateImportedFunctionModel CreateImportedFunction(ImportFunctionBindingModel model, string userId, bool executeScript = true);
        public abstract GetImportedFunctionDetailModel GetDetailImportedFunction(int id, CommonPELRIMEXRequestModel model, string userId);
        public abstract UpdateImportedFunctionModel UpdateImportedFunction(ImportFunctionBindingModel model, string userId);
        public abstract CreateFunctionCategoryResponse AddFunctionCategory(CreateFunctionCategoryRequest model, string userId);
        /// <summary>
        /// Only a bool comes back, so callers learn success or failure but no details.
        /// </summary>
        public abstract bool UpdateFunctionStatus(ImportFunctionBindingModel model, string userId);
        public abstract FunctionUsageResponseModel GetFunctionUsage(int functionId, string userId);
        public abstract DeleteFunctionResponseModel DeleteImportedFunction(int functionId, string userId);
        public abstract ScanExistingFunctionsResponseModel ScanExistingFunctions(CommonPELRIMEXRequestModel model, string userId);
        /// <summary>
        /// Takes a dedicated request type rather than the single-function binding model.
        /// </summary>
        public abstract BulkImportFunctionsResponseModel BulkImportExistingFunctions(BulkImportFunctionsRequest request, string userId);
    }
}
