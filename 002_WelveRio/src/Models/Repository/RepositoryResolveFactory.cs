/*
 * Picks a database-specific implementation for each repository interface and asks the Unity
 * container to build it. Every Resolve method reads the shared static ConnectionSQLModel.DBSystem
 * at the moment it is called and compares it with three names from Constants.DBSystemName: MSSQL,
 * MySQL and PostgreSQL. A matching name selects the concrete class whose name ends in that
 * system's suffix. Any other value throws ArgumentException. ResolveLicenseRepository is the one
 * exception, returning the same LicenseRepository type for all three systems. Because the static
 * is read on every call, the setting in force at call time decides the type, while repositories
 * handed out earlier keep their concrete class.
 */
using WelveRio.Helpers;
using WelveRio.Models.IRepository;
using System;
using Unity;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Callers that go through this factory get interface-typed results, so the choice between the
    /// MSSQL, MySQL and PostgreSQL classes is made only in the switch statements below.
    /// </summary>
    public class RepositoryResolveFactory : IRepositoryResolveFactory
    {
        /// <summary>
        /// Every Resolve method builds its result through this container. Whether a call returns a
        /// new instance or a shared one depends on how the container is set up for that concrete
        /// type, not on this class.
        /// </summary>
        private readonly IUnityContainer _container;
        /// <summary>
        /// The container is stored as given, with no check here, so any problem with it shows up
        /// only when one of the Resolve methods runs.
        /// </summary>
        public RepositoryResolveFactory(IUnityContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Example: if DBSystem equals Constants.DBSystemName.MySQL, the first case does not match
        /// and the second does, so the container builds CommonRepositoryMySQL and it is returned as
        /// ICommonRepository.
        /// </summary>
        public ICommonRepository ResolveCommonRepository()
        {
            // The static is read fresh on each call rather than cached in a field, so the factory
            // always follows the current connection setting.
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    // Resolve is asked for the concrete class rather than the interface, so the
                    // container must be able to construct CommonRepositoryMSSQL together with
                    // whatever its constructor needs.
                    return _container.Resolve<CommonRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<CommonRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<CommonRepositoryPostgreSQL>();
                default:
                    // Reached for any value that matches none of the three constants. The message
                    // puts the actual value into the text, so a misspelled or unexpected system
                    // name shows up directly in the exception.
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same selection as ResolveCommonRepository. A repository obtained here keeps its concrete
        /// class even if DBSystem changes afterwards, so a caller that holds on to it will not
        /// follow a later switch of database.
        /// </summary>
        public IConditionTypeRepository ResolveConditionTypeRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<ConditionTypeRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<ConditionTypeRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<ConditionTypeRepositoryPostgreSQL>();
                default:
                    // An unsupported system fails here at resolution time, before any repository
                    // method can be called.
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Returns the per-system database repository. Each of the three cases maps to exactly one
        /// class, so IDatabaseRepository has no shared fallback implementation.
        /// </summary>
        public IDatabaseRepository ResolveDatabaseRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<DatabaseRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<DatabaseRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<DatabaseRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the join-type repository classes.
        /// </summary>
        public IJoinTypeRepository ResolveJoinTypeRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<JoinTypeRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<JoinTypeRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<JoinTypeRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the JSON builder repository classes.
        /// </summary>
        public IJsonBuilderRepository ResolveJsonBuilderRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<JsonBuilderRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<JsonBuilderRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<JsonBuilderRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// All three supported systems share one implementation, yet the switch is kept, so an
        /// unsupported DBSystem still throws here instead of getting LicenseRepository.
        /// </summary>
        public ILicenseRepository ResolveLicenseRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                // C# lets empty case labels be stacked, so MSSQL and MySQL fall through to the
                // PostgreSQL label and reach the same return.
                case Constants.DBSystemName.MySQL:
                case Constants.DBSystemName.PostgreSQL:
                    // Because one concrete type serves every system, anything that
                    // LicenseRepository does differently per database has to be handled inside
                    // that class, not here.
                    return _container.Resolve<LicenseRepository>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the query-management repository classes.
        /// </summary>
        public IManageQueryRepository ResolveManageQueryRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<ManageQueryRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<ManageQueryRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<ManageQueryRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the view-management repository classes.
        /// </summary>
        public IManageViewRepository ResolveManageViewRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<ManageViewRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<ManageViewRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<ManageViewRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the permission repository classes.
        /// </summary>
        public IPermissionRepository ResolvePermissionRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<PermissionRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<PermissionRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<PermissionRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the password-security repository classes.
        /// </summary>
        public ISecurityPasswordRepository ResolveSecurityPasswordRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<SecurityPasswordRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<SecurityPasswordRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<SecurityPasswordRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the security-role repository classes.
        /// </summary>
        public ISecurityRoleRepository ResolveSecurityRoleRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<SecurityRoleRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<SecurityRoleRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<SecurityRoleRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the setting-query-type repository classes.
        /// </summary>
        public ISettingQueryTypeRepository ResolveSettingQueryTypeRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<SettingQueryTypeRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<SettingQueryTypeRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<SettingQueryTypeRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the SQL data-type repository classes, one class per
        /// system.
        /// </summary>
        public ISQLDataTypeRepository ResolveSQLDataTypeRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<SQLDataTypeRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<SQLDataTypeRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<SQLDataTypeRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the status repository classes.
        /// </summary>
        public IStatusRepository ResolveStatusRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<StatusRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<StatusRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<StatusRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the system-overview repository classes.
        /// </summary>
        public ISystemOverviewRepository ResolveSystemOverviewRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<SystemOverviewRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<SystemOverviewRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<SystemOverviewRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the query-usage repository classes.
        /// </summary>
        public IUseQueryRepository ResolveUseQueryRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<UseQueryRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<UseQueryRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<UseQueryRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the user-database repository classes.
        /// </summary>
        public IUserDatabaseRepository ResolveUserDatabaseRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<UserDatabaseRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<UserDatabaseRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<UserDatabaseRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the audit repository classes.
        /// </summary>
        public IAuditRepository ResolveAuditRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<AuditRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<AuditRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<AuditRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the function-management repository classes.
        /// </summary>
        public IManageFunctionRepository ResolveManageFunctionRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<ManageFunctionRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<ManageFunctionRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<ManageFunctionRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the function-category repository classes.
        /// </summary>
        public IManageFunctionCategoryRepository ResolveManageFunctionCategoryRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<ManageFunctionCategoryRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<ManageFunctionCategoryRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<ManageFunctionCategoryRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping, here for the Mfa repository classes.
        /// </summary>
        public IMfaRepository ResolveMfaRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<MfaRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<MfaRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<MfaRepositoryPostgreSQL>();
                default:
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Same three-way mapping for application settings. To support another database system,
        /// every Resolve method needs its own new case. Any method left without one throws
        /// ArgumentException for that interface while the others keep working.
        /// </summary>
        public IAppSettingsRepository ResolveAppSettingsRepository()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return _container.Resolve<AppSettingsRepositoryMSSQL>();
                case Constants.DBSystemName.MySQL:
                    return _container.Resolve<AppSettingsRepositoryMySQL>();
                case Constants.DBSystemName.PostgreSQL:
                    return _container.Resolve<AppSettingsRepositoryPostgreSQL>();
                default:
                    // Like every other default branch, this throws instead of returning null, so
                    // callers never receive a null repository from this factory.
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }
    }
}
