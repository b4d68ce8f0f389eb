/*
 * Sets up the Web API pipeline at startup: bearer-token authentication, a license filter, open
 * CORS, a Unity dependency-injection container, global filters, message handlers, a Quartz
 * scheduler and the routes. Most repositories exist in three variants, one per database engine
 * (SQL Server, MySQL, PostgreSQL). Several interfaces are bound through factories that read
 * Helpers.ConnectionSQLModel.DBSystem each time they resolve, so the engine in that shared static
 * setting picks the implementation. All registrations are made before the container is first used
 * to resolve filters, handlers and the scheduler. The container is then handed to Web API as its
 * dependency resolver.
 */
namespace WelveRio
{
    using System;
    using Unity;
    using Unity.Injection;
    using Unity.Lifetime;
    using System.Web.Http;
    using System.Web.Http.Cors;
    using WelveRio.Filters;
    using WelveRio.App_Start;
    using WelveRio.Helpers;
    using WelveRio.Models.IRepositoryHelpers;
    using WelveRio.Models.IRepository;
    using WelveRio.RepositoryHelpers;
    using WelveRio.Models.Repository;
    using WelveRio.Services.IServices;
    using WelveRio.Services;
    using WelveRio.Models;

    /// <summary>
    /// Static holder for the one Register method; it keeps no state of its own between calls.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// The order inside matters: every type must be registered before the first
        /// container.Resolve further down, because resolving builds the whole dependency graph from
        /// the registrations that exist at that moment.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Clears any principal the host set before Web API runs, so the
            // HostAuthenticationFilter added next, which only accepts the "Bearer" authentication
            // type, decides who the caller is.
            config.SuppressDefaultHostAuthentication();
            config.Filters.Add(new HostAuthenticationFilter("Bearer"));

            //Filter License
            config.Filters.Add(new LicenseValidationFilter());

            // The three wildcards allow any origin, any request header and any HTTP method to call
            // the API cross-origin, for every controller.
            var cors = new EnableCorsAttribute("*", "*", "*");
            config.EnableCors(cors);

            // The one root container for the application; the resolver, the filter provider and
            // the scheduler below all receive this same instance.
            var container = new UnityContainer();

            // Each repository family is registered once per engine as a concrete class with no
            // interface mapping, so a consumer gets it by asking for that class.
            // HierarchicalLifetimeManager keeps one instance per container, gives each child
            // container its own, and disposes it with that container.
            container.RegisterType<CommonRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<CommonRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<CommonRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<ManageQueryRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageQueryRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageQueryRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<ManageViewRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageViewRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageViewRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<UseQueryRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<UseQueryRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<UseQueryRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<DatabaseRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<DatabaseRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<DatabaseRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<UserDatabaseRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<UserDatabaseRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<UserDatabaseRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<StatusRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<StatusRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<StatusRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<JoinTypeRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<JoinTypeRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<JoinTypeRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<ConditionTypeRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ConditionTypeRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ConditionTypeRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<SQLDataTypeRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SQLDataTypeRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SQLDataTypeRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            // Unlike the per-engine families, the license repository has a single implementation
            // bound to its interface, whatever DBSystem holds.
            container.RegisterType<ILicenseRepository, LicenseRepository>(new HierarchicalLifetimeManager());

            container.RegisterType<SettingQueryTypeRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SettingQueryTypeRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SettingQueryTypeRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<PermissionRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<PermissionRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<PermissionRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<SecurityRoleRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SecurityRoleRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SecurityRoleRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<SecurityPasswordRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SecurityPasswordRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SecurityPasswordRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<SystemOverviewRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SystemOverviewRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<SystemOverviewRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<JsonBuilderRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<JsonBuilderRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<JsonBuilderRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<AuditRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<AuditRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<AuditRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            container.RegisterType<ApiKeyRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ApiKeyRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ApiKeyRepositoryPostgreSQL>(new HierarchicalLifetimeManager());

            // The factory runs when IApiKeyService is first resolved in a container, not during
            // Register. Example: if DBSystem equals Constants.DBSystemName.MySQL, it resolves
            // ApiKeyRepositoryMySQL and wraps it in a new ApiKeyService. The hierarchical lifetime
            // then reuses that service for the rest of that container's life.
            container.RegisterType<IApiKeyService>(new HierarchicalLifetimeManager(),
                new InjectionFactory(c =>
                {
                    IApiKeyRepository repo;
                    switch (Helpers.ConnectionSQLModel.DBSystem)
                    {
                        case Constants.DBSystemName.MSSQL:
                            repo = c.Resolve<ApiKeyRepositoryMSSQL>();
                            break;
                        case Constants.DBSystemName.MySQL:
                            repo = c.Resolve<ApiKeyRepositoryMySQL>();
                            break;
                        case Constants.DBSystemName.PostgreSQL:
                            repo = c.Resolve<ApiKeyRepositoryPostgreSQL>();
                            break;
                        default:
                            // An engine name outside the three cases fails here, at resolve time,
                            // with an ArgumentException; Register itself does not check the value.
                            throw new ArgumentException($"Database type {Helpers.ConnectionSQLModel.DBSystem} not supported for API keys.");
                    }
                    return new ApiKeyService(repo);
                }));
            // Registered with a lifetime, but it is resolved once from the root container and
            // added as a global filter, so in practice one instance serves every request.
            container.RegisterType<ApiKeyAuthenticationAttribute>(new HierarchicalLifetimeManager());

            #region Handle Session
            // These bind IErrorRepository and IErrorLoggerService straight to the SQL Server
            // classes; the factory registrations for the same interfaces further down use the same
            // unnamed registration.
            container.RegisterType<IErrorRepository, ErrorRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<IErrorLoggerService, ErrorLoggerMSSQL>(new HierarchicalLifetimeManager());
            // No lifetime manager means transient: every Resolve builds a new filter. The global
            // filter added further down is the one instance built there.
            container.RegisterType<ExceptionLoggingFilter>();
            container.RegisterType<ManageFunctionRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageFunctionRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageFunctionRepositoryPostgreSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageFunctionCategoryRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageFunctionCategoryRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ManageFunctionCategoryRepositoryPostgreSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<AppSettingsRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<AppSettingsRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<AppSettingsRepositoryPostgreSQL>(new HierarchicalLifetimeManager());
            #endregion

            #region Not Handle Session
            // Cross-cutting services each have a single implementation bound to an interface; none
            // of them is chosen by DBSystem.
            container.RegisterType<IRepositoryResolveFactory, RepositoryResolveFactory>(new HierarchicalLifetimeManager());
            container.RegisterType<ISettingControlRepository, SettingControlRepository>(new HierarchicalLifetimeManager());
            container.RegisterType<IUtilityWrapper, UtilityWrapper>(new HierarchicalLifetimeManager());
            container.RegisterType<ILicenseHelperWrapper, LicenseHelperWrapper>(new HierarchicalLifetimeManager());
            // The three database contexts are each kept once per container under the hierarchical
            // lifetime, so the repositories resolved in the same container get the same context
            // instance.
            container.RegisterType<ISQLServerPELRIMEXDbContext, SQLServerPELRIMEXDbContext>(new HierarchicalLifetimeManager());
            container.RegisterType<IMySQLEQQDbContext, MySQLEQQDbContext>(new HierarchicalLifetimeManager());
            container.RegisterType<IPostgreSQLEQQDbContext, PostgreSQLEQQDbContext>(new HierarchicalLifetimeManager());
            container.RegisterType<IDatabaseRepositoryMSSQLHelper, DatabaseRepositoryMSSQLHelper>(new HierarchicalLifetimeManager());
            container.RegisterType<IDatabaseRepositoryMySQLHelper, DatabaseRepositoryMySQLHelper>(new HierarchicalLifetimeManager());
            container.RegisterType<IDatabaseRepositoryPostgreSQLHelper, DatabaseRepositoryPostgreSQLHelper>(new HierarchicalLifetimeManager());
            container.RegisterType<IManageQueryRepositoryPostgreSQLHelper, ManageQueryRepositoryPostgreSQLHelper>(new HierarchicalLifetimeManager());
            // Each engine has its own segment-generator interface, so a consumer names the engine
            // it needs rather than going through a DBSystem switch.
            container.RegisterType<ISegmentGeneratorMSSQL, RealSegmentGeneratorMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ISegmentGeneratorMySQL, RealSegmentGeneratorMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ISegmentGeneratorPostgreSQL, RealSegmentGeneratorPostgreSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<IAuditLoggerStrategyFactory, AuditLoggerStrategyFactory>(new HierarchicalLifetimeManager());
            container.RegisterType<IAuditLoggerService, AuditLoggerService>(new HierarchicalLifetimeManager());
            // AuditAuthorizationFilter and ForbiddenAuditHandler are transient; the handler is
            // resolved once further down and kept in the message-handler list.
            container.RegisterType<AuditAuthorizationFilter>();
            container.RegisterType<ForbiddenAuditHandler>();
            container.RegisterType<IAuditCleanupStrategyFactory, AuditCleanupStrategyFactory>(new HierarchicalLifetimeManager());
            container.RegisterType<IAuditCleanupService, AuditCleanupService>(new HierarchicalLifetimeManager());
            container.RegisterType<IMfaCleanupService, MfaCleanupService>(new HierarchicalLifetimeManager());
            container.RegisterType<IBackgroundJobService, BackgroundJobService>(new HierarchicalLifetimeManager());
            // This registration has no lifetime manager, so the factory runs again on every
            // resolve. The export classes it returns are not registered above, and Unity builds an
            // unregistered concrete class as a new transient instance.
            container.RegisterType<IExportQueryResultStrategy>(new InjectionFactory(c =>
            {
                switch (Helpers.ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.MSSQL:
                        return c.Resolve<ExportQueryResultMSSQL>();
                    case Constants.DBSystemName.MySQL:
                        return c.Resolve<ExportQueryResultMySQL>();
                    case Constants.DBSystemName.PostgreSQL:
                        return c.Resolve<ExportQueryResultPostgreSQL>();
                    default:
                        throw new ArgumentException($"Database type {Helpers.ConnectionSQLModel.DBSystem} not supported.");
                }
            }));
            // The context is kept once per container, so whatever it resolves when it is created
            // stays fixed for that container.
            container.RegisterType<ExportQueryResultContext>(new HierarchicalLifetimeManager());
            // Same pattern as the export strategy: on every resolve, DBSystem is read again and a
            // new executor for the matching engine is built.
            container.RegisterType<IQueryExecutor>(new InjectionFactory(c =>
            {
                switch (Helpers.ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.MSSQL:
                        return c.Resolve<QueryExecutorMSSQL>();
                    case Constants.DBSystemName.MySQL:
                        return c.Resolve<QueryExecutorMySQL>();
                    case Constants.DBSystemName.PostgreSQL:
                        return c.Resolve<QueryExecutorPostgreSQL>();
                    default:
                        throw new ArgumentException($"Database type {Helpers.ConnectionSQLModel.DBSystem} not supported.");
                }
            }));
            // The concrete error repositories are registered with a hierarchical lifetime so that
            // the factory below reuses one per container, even though the factory itself runs on
            // each resolve.
            container.RegisterType<ErrorRepositoryMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ErrorRepositoryMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ErrorRepositoryPostgreSQL>(new HierarchicalLifetimeManager());
            // For an unnamed type, Unity keeps the last registration. After this line,
            // IErrorRepository therefore resolves through this DBSystem switch.
            container.RegisterType<IErrorRepository>(new InjectionFactory(c =>
            {
                switch (Helpers.ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.MSSQL:
                        return c.Resolve<ErrorRepositoryMSSQL>();
                    case Constants.DBSystemName.MySQL:
                        return c.Resolve<ErrorRepositoryMySQL>();
                    case Constants.DBSystemName.PostgreSQL:
                        return c.Resolve<ErrorRepositoryPostgreSQL>();
                    default:
                        throw new ArgumentException($"Database type {Helpers.ConnectionSQLModel.DBSystem} not supported.");
                }
            }));
            // Same arrangement as the error repositories: the concrete loggers are kept per
            // container, while the interface is switched by engine in the factory below.
            container.RegisterType<ErrorLoggerMSSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ErrorLoggerMySQL>(new HierarchicalLifetimeManager());
            container.RegisterType<ErrorLoggerPostgreSQL>(new HierarchicalLifetimeManager());
            container.RegisterType<IErrorLoggerService>(new InjectionFactory(c =>
            {
                switch (Helpers.ConnectionSQLModel.DBSystem)
                {
                    case Constants.DBSystemName.MSSQL:
                        return c.Resolve<ErrorLoggerMSSQL>();
                    case Constants.DBSystemName.MySQL:
                        return c.Resolve<ErrorLoggerMySQL>();
                    case Constants.DBSystemName.PostgreSQL:
                        return c.Resolve<ErrorLoggerPostgreSQL>();
                    default:
                        throw new ArgumentException($"Database type {Helpers.ConnectionSQLModel.DBSystem} not supported.");
                }
            }));

            // From here on, Web API creates controllers and their dependencies through the
            // container via this resolver.
            config.DependencyResolver = new UnityHelper.UnityResolver(container);

            // Services.Add appends this provider to the existing filter providers; it does not
            // replace them. It gets the same container so filter dependencies can be supplied from
            // it.
            config.Services.Add(typeof(System.Web.Http.Filters.IFilterProvider), new WelveRio.Filters.UnityActionFilterProvider(container));
            try
            {
                // These Resolve calls run against the root container. Any dependencies with a
                // hierarchical lifetime that they pull in are therefore created once at root level
                // and live as long as the application.
                config.Filters.Add(container.Resolve<ApiKeyAuthenticationAttribute>());

                config.Filters.Add(container.Resolve<ExceptionLoggingFilter>());
            }
            catch
            {
                throw;
            }

            // Added before LanguageMessageHandler, so it sees each request before that handler
            // does and sees the response after it.
            config.MessageHandlers.Add(container.Resolve<ForbiddenAuditHandler>());

            // Blocks Register until the scheduler has started. GetAwaiter().GetResult() rethrows a
            // startup failure as the original exception, not wrapped in an AggregateException. The
            // container is passed so scheduled work can resolve the services registered above.
            QuartzSchedulerConfig.Start(container).GetAwaiter().GetResult();

            #endregion

            //// Web API routes
            config.MapHttpAttributeRoutes();
            // Handlers run in list order on the way in. After the insert at index 0 below, the
            // chain is HttpContextFlowHandler, then ForbiddenAuditHandler, then
            // LanguageMessageHandler, then routing.
            config.MessageHandlers.Add(new Helpers.LanguageMessageHandler());
            // Outermost, so HttpContext.Current stays set after every await below it (Mono).
            config.MessageHandlers.Insert(0, new HttpContextFlowHandler());

            // Convention route used alongside the attribute routes mapped above. Example:
            // api/users/5 selects UsersController with id 5, and api/users matches too, because id
            // is optional.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
