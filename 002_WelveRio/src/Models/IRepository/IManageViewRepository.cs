/*
 * Declares the life cycle of a view: creating its basic information, updating its table, column
 * and condition lists, ON clause and clause data type helpers, testing, exporting a test result,
 * generating, cloning and status changes. Imported views have their own upload-info, create,
 * detail and update calls. Every method takes the acting userId; only TestView and
 * ExportTestViewResult are asynchronous and cancellable.
 */
using WelveRio.Models.DataControllerModels;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    public interface IManageViewRepository
    {
        /// <summary>
        /// ActivateView, InactivateView, SaveAllView, UpdateViewStatus and VoidView all take an
        /// UpdateViewStatusBindingModel and answer with a BooleanViewModel.
        /// </summary>
        BooleanViewModel ActivateView(UpdateViewStatusBindingModel model, string userId);
        DefineClauseDataTypeColumnViewModel CheckDefineClauseDataType(DefineClauseDataTypeColumnsBindingModel model, string userId);
        CloneCreatedViewViewModel CloneView(CloneCreatedViewBindingModel model, string userId);
        AddCreatedViewViewModel CreateBasicInformation(AddCreatedViewBindingModel model, string userId);
        CreateImportedViewViewModel CreateImportedView(ImportViewBindingModel model, string userId);
        Task<ExportTestViewResultViewModel> ExportTestViewResult(ExportTestViewResultBindingModel model, string userId, CancellationToken cancellationToken);
        GenerateCreatedViewViewModel GenerateView(GenerateCreatedViewBindingModel model, string userId);
        GetColumnsForTableDefineOnClauseViewModel GetColumnsForTableDefineClause(GetColumnForTableDefineOnClauseBindingModel model, string userId);
        GetCreatedViewDetailViewModel GetDetailCreatedView(int id, CommonPELRIMEXRequestModel model, string userId);
        GetImportedViewDetailViewModel GetDetailImportedView(int id, CommonPELRIMEXRequestModel model, string userId);
        /// <summary>
        /// GetImportViewInfoFromUploadFile, CreateImportedView and UpdateImportedView share the
        /// ImportViewBindingModel.
        /// </summary>
        ImportedViewInfoViewModel GetImportViewInfoFromUploadFile(ImportViewBindingModel model, string userId);
        GetViewsManageViewModel GetManageViews(QueryModel model, string userId);
        GetOnClauseRelationshipsViewModel GetOnClausesForTable(GetOnClauseBindingModel model, string userId);
        /// <summary>
        /// Besides the common request model, GetViewsToUse takes a sqlExecId.
        /// </summary>
        GetViewsToUseViewModel GetViewsToUse(CommonPELRIMEXRequestModel model, int sqlExecId, string userId);
        BooleanViewModel InactivateView(UpdateViewStatusBindingModel model, string userId);
        BooleanViewModel SaveAllView(UpdateViewStatusBindingModel model, string userId);
        Task<ViewResultViewModel> TestView(TestViewBindingModel model, string userId, CancellationToken cancellationToken);
        /// <summary>
        /// UpdateBasicInformation, UpdateTableList, UpdateColumnList and UpdateConditionList share
        /// the UpdateCreatedViewBindingModel, while CreateBasicInformation takes an
        /// AddCreatedViewBindingModel.
        /// </summary>
        UpdateBasicInformationViewModel UpdateBasicInformation(UpdateCreatedViewBindingModel model, string userId);
        UpdateViewColumnsListViewModel UpdateColumnList(UpdateCreatedViewBindingModel model, string userId);
        UpdateViewConditionsListViewModel UpdateConditionList(UpdateCreatedViewBindingModel model, string userId);
        UpdateImportedViewViewModel UpdateImportedView(ImportViewBindingModel model, string userId);
        UpdateViewTablesListViewModel UpdateTableList(UpdateCreatedViewBindingModel model, string userId);
        BooleanViewModel UpdateViewStatus(UpdateViewStatusBindingModel model, string userId);
        BooleanViewModel VoidView(UpdateViewStatusBindingModel model, string userId);
    }
}
