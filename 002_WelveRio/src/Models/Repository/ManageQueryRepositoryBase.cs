/*
 * Gives every operation of IManageQueryRepository a virtual body that only throws, so a
 * database-specific subclass overrides the operations it carries and any call it leaves alone
 * fails at once. Each default passes its own operation name, written as a string literal, to the
 * private NotAvailable, which builds the exception with the runtime class name; the default then
 * throws what it receives. No state is shared and no call order is required.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Base of the saved-query repositories. Each database system overrides the operations it
    /// implements; an operation it does not implement refuses with NotSupportedException naming
    /// the operation and the repository.
    /// </summary>
    public abstract class ManageQueryRepositoryBase : IManageQueryRepository
    {
        public virtual GetQueriesManageViewModel GetManageQueries(QueryModel model, string userId)
        {
            // NotAvailable returns the exception rather than throwing it, so the throw statement
            // sits here. That lets methods with non-void results compile without a return, and it
            // puts this method at the top of the stack trace.
            throw NotAvailable("GetManageQueries");
        }

        public virtual GetCreatedQueryDetailViewModel GetDetailCreatedQuery(int id, CommonPELRIMEXRequestModel model, string userId)
        {
            throw NotAvailable("GetDetailCreatedQuery");
        }

        public virtual BooleanViewModel UpdateQueryStatus(UpdateQueryStatusBindingModel model, string userId)
        {
            throw NotAvailable("UpdateQueryStatus");
        }

        public virtual BooleanViewModel UpdateQueryType(UpdateQueryTypeBindingModel model, string userId)
        {
            throw NotAvailable("UpdateQueryType");
        }

        public virtual AddCreatedQueryViewModel CreateBasicInformation(AddCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("CreateBasicInformation");
        }

        public virtual UpdateQueryBasicInformationViewModel UpdateBasicInformation(UpdateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("UpdateBasicInformation");
        }

        public virtual UpdateQueryParametersListViewModel UpdateParameterList(UpdateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("UpdateParameterList");
        }

        public virtual UpdateQueryColumnsListViewModel UpdateColumnList(UpdateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("UpdateColumnList");
        }

        public virtual UpdateQueryConditionsListViewModel UpdateConditionList(UpdateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("UpdateConditionList");
        }

        public virtual UpdateQuerySortsByListViewModel UpdateSortByList(UpdateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("UpdateSortByList");
        }

        public virtual UpdateQueryEpilogueViewModel UpdateEpilogue(UpdateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("UpdateEpilogue");
        }

        public virtual QueryViewToUseViewModel GetColumnsOfView(QueryViewToUseBindingModel model, string userId)
        {
            throw NotAvailable("GetColumnsOfView");
        }

        public virtual BooleanViewModel SaveAllQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            throw NotAvailable("SaveAllQuery");
        }

        public virtual BooleanViewModel ActivateQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            throw NotAvailable("ActivateQuery");
        }

        public virtual BooleanViewModel InactivateQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            throw NotAvailable("InactivateQuery");
        }

        public virtual BooleanViewModel VoidQuery(UpdateQueryStatusBindingModel model, string userId)
        {
            throw NotAvailable("VoidQuery");
        }

        public virtual CloneCreatedQueryViewModel CloneQuery(CloneCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("CloneQuery");
        }

        public virtual GenerateCreatedQueryViewModel GenerateQuery(GenerateCreatedQueryBindingModel model, string userId)
        {
            throw NotAvailable("GenerateQuery");
        }

        public virtual GetUseQueryDetailViewModel GetQueryParameterDetail(int key, string userId)
        {
            throw NotAvailable("GetQueryParameterDetail");
        }

        /// <summary>
        /// Not marked async, so the refusal is thrown straight to the caller before any Task
        /// exists, not stored in a faulted task; an awaiting caller still sees
        /// NotSupportedException.
        /// </summary>
        public virtual Task<UseQueryResultViewModel> ExecuteQuery(ParameterModel model, string userId, CancellationToken cancellationToken)
        {
            throw NotAvailable("ExecuteQuery");
        }

        /// <summary>
        /// Like ExecuteQuery, this throws synchronously, and the cancellation token is never looked
        /// at.
        /// </summary>
        public virtual Task<ExportQueryResultViewModel> ExportQueryResult(ExportQueryResultBindingModel model, string userId, CancellationToken cancellationToken)
        {
            throw NotAvailable("ExportQueryResult");
        }

        /// <summary>
        /// The operation argument is a literal, so renaming an operation means changing its string
        /// too, or the message names the old operation.
        /// </summary>
        private Exception NotAvailable(string operation)
        {
            // GetType() is the runtime class, not this base. A PostgreSQL repository that does not
            // override UpdateEpilogue would throw "UpdateEpilogue is not available in
            // ManageQueryRepositoryPostgreSQL."
            return new NotSupportedException($"{operation} is not available in {GetType().Name}.");
        }
    }
}
