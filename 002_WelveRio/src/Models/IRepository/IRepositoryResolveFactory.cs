/*
 * Offers one parameterless Resolve method for each of twenty-two repository interfaces, so callers
 * depend on the interfaces rather than on the implementation for any one database system.
 */
namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Picks the repository of each business area for the configured database system.
    /// </summary>
    public interface IRepositoryResolveFactory
    {
        ICommonRepository ResolveCommonRepository();
        IConditionTypeRepository ResolveConditionTypeRepository();
        IDatabaseRepository ResolveDatabaseRepository();
        IJoinTypeRepository ResolveJoinTypeRepository();
        IJsonBuilderRepository ResolveJsonBuilderRepository();
        ILicenseRepository ResolveLicenseRepository();
        IManageQueryRepository ResolveManageQueryRepository();
        IManageViewRepository ResolveManageViewRepository();
        IPermissionRepository ResolvePermissionRepository();
        ISecurityPasswordRepository ResolveSecurityPasswordRepository();
        ISecurityRoleRepository ResolveSecurityRoleRepository();
        ISettingQueryTypeRepository ResolveSettingQueryTypeRepository();
        ISQLDataTypeRepository ResolveSQLDataTypeRepository();
        IStatusRepository ResolveStatusRepository();
        ISystemOverviewRepository ResolveSystemOverviewRepository();
        /// <summary>
        /// IUseQueryRepository and IJsonBuilderRepository both declare GetQueryParameters with the
        /// same signature.
        /// </summary>
        IUseQueryRepository ResolveUseQueryRepository();
        IUserDatabaseRepository ResolveUserDatabaseRepository();
        /// <summary>
        /// The audit trail is read through this repository but written through
        /// IAuditLoggerStrategyFactory and its strategies.
        /// </summary>
        IAuditRepository ResolveAuditRepository();
        IManageFunctionRepository ResolveManageFunctionRepository();
        IManageFunctionCategoryRepository ResolveManageFunctionCategoryRepository();
        IMfaRepository ResolveMfaRepository();
        /// <summary>
        /// Settings also come through this factory, so they follow the configured database system
        /// like every other area.
        /// </summary>
        IAppSettingsRepository ResolveAppSettingsRepository();
    }
}
