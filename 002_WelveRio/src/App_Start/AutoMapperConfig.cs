/*
 * Declares every AutoMapper map that the static Mapper.Map calls rely on, for the three entity
 * families SQL Server, MySQL and PostgreSQL side by side. The namespace aliases keep the families
 * apart: the same binding or view model appears in up to three maps, and the destination or source
 * type given to Mapper.Map picks which one applies. For example, mapping an
 * AddCreatedQueryBindingModel to MySQL.tqqsqlexec uses the MySQL block, and mapping it to
 * SQLServer.tQQSQLExec uses the SQL Server block. Apart from the explicit ForMember calls, members
 * are paired by name, and a destination member without a match keeps its default value.
 */
using AutoMapper;
using WelveRio.Models.DataControllerModels;
using Identity = WelveRio.Models.ModelContexts.Identity;
using MySQL = WelveRio.Models.ModelContexts.MySQLContext;
using PostgreSQL = WelveRio.Models.ModelContexts.PostgreSQLContext;
using SQLServer = WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.App_Start
{
    /// <summary>
    /// The maps behind the static Mapper.Map calls of the controllers and repositories: entities
    /// to view models and binding models to entities, members matched by name. Register runs once,
    /// at the start of the application (WebApiApplication.Application_Start).
    /// </summary>
    public static class AutoMapperConfig
    {
        /// <summary>
        /// Guards _registered so that two threads calling Register at once cannot both reach
        /// Mapper.Initialize.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Set only after Initialize has returned; once true, further Register calls do nothing.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            lock (_lock)
            {
                // A repeated call returns here, so the configuration built the first time is kept
                // as it is.
                if (_registered) return;
                // The static configuration comes from this single lambda, so a new entity or model
                // pair must be added inside it to be mappable.
                Mapper.Initialize(cfg =>
                {
                    // SQL Server entities
                    cfg.CreateMap<AddCreatedQueryBindingModel, SQLServer.tQQSQLExec>();
                    // Binding models map onto entities for inserts; entity members that the
                    // binding model lacks, such as keys or audit columns, keep their defaults
                    // unless the caller sets them after mapping.
                    cfg.CreateMap<AddCreatedViewBindingModel, SQLServer.tQQSQLView>();
                    cfg.CreateMap<CreateUserDatabaseBindingModel, SQLServer.tQQUserDatabase>();
                    // One binding model feeds two entity types here, so the same parameter list
                    // can become rows of both the creator and the exec parameter tables.
                    cfg.CreateMap<QueryParameterListBindingModel, SQLServer.tQQSQLCreatorParam>();
                    cfg.CreateMap<QueryParameterListBindingModel, SQLServer.tQQSQLExecParam>();
                    // One role entity serves two view models; each takes only the members whose
                    // names it shares with the entity.
                    cfg.CreateMap<SQLServer.tQQAspNetRole, GetRoleViewModel>();
                    cfg.CreateMap<SQLServer.tQQAspNetRole, GetSecurityRoleViewModel>();
                    // The view model's SecurityOptions and the entity's tQQSecurityOptions differ
                    // in name, so by-name pairing would leave SecurityOptions empty; MapFrom links
                    // them, and the element map from tQQSecurityOption to
                    // GetSecurityOptionViewModel below converts each item.
                    cfg.CreateMap<SQLServer.tQQAspNetUser, GetSecurityUserViewModel>().ForMember(d => d.SecurityOptions, o => o.MapFrom(e => e.tQQSecurityOptions));
                    // Turns the database user into the Identity user type; the Identity map at the
                    // end of the lambda can then take that into UserInfoCore.
                    cfg.CreateMap<SQLServer.tQQAspNetUser, Identity.AspNetUser>();
                    cfg.CreateMap<SQLServer.tQQAspNetUser, UserInfoCore>();
                    cfg.CreateMap<SQLServer.tQQDatabase, GetDatabaseViewModel>();
                    cfg.CreateMap<SQLServer.tQQJoinType, GetJoinTypeViewModel>();
                    cfg.CreateMap<SQLServer.tQQPermission, GetPermissionViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLDataType, GetSQLDataTypeViewModel>();
                    // The exec entity feeds four different query view models, each a subset of its
                    // columns selected by member name.
                    cfg.CreateMap<SQLServer.tQQSQLExec, GetCreatedQueryDetailViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLExec, GetQueryUsingViewViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLExec, GetUseQueryDetailViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLExec, GetUseQueryViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLFunctionCategory, GetFunctionCategoryModel>();
                    cfg.CreateMap<SQLServer.tQQSQLView, GetCreatedViewDetailViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLView, GetImportedViewDetailViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLView, GetViewManageViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLView, ViewToUseViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLViewColumn, GetViewColumnListViewModel>();
                    cfg.CreateMap<SQLServer.tQQSQLViewCondition, GetViewConditionListViewModel>();
                    // This map runs from entity back to binding model, so a stored condition can
                    // be reused where a ViewConditionListBindingModel is expected; the map two
                    // blocks down goes the other way.
                    cfg.CreateMap<SQLServer.tQQSQLViewCondition, ViewConditionListBindingModel>();
                    cfg.CreateMap<SQLServer.tQQSQLViewTable, GetViewTableListViewModel>();
                    cfg.CreateMap<SQLServer.tQQSecurityOption, GetSecurityOptionViewModel>();
                    // The update models target the same entities as the add models, so an update
                    // maps by name onto the same entity types as an insert.
                    cfg.CreateMap<UpdateCreatedQueryBindingModel, SQLServer.tQQSQLExec>();
                    cfg.CreateMap<UpdateCreatedViewBindingModel, SQLServer.tQQSQLView>();
                    cfg.CreateMap<ViewColumnListBindingModel, SQLServer.tQQSQLViewColumn>();
                    cfg.CreateMap<ViewConditionListBindingModel, SQLServer.tQQSQLViewCondition>();
                    // Join columns have only this inbound map in each family; no
                    // entity-to-view-model map for them is declared.
                    cfg.CreateMap<ViewJoinColumnBindingModel, SQLServer.tQQSQLViewJoinColumn>();
                    cfg.CreateMap<ViewTableListBindingModel, SQLServer.tQQSQLViewTable>();

                    // MySQL entities
                    cfg.CreateMap<AddCreatedQueryBindingModel, MySQL.tqqsqlexec>();
                    cfg.CreateMap<AddCreatedViewBindingModel, MySQL.tqqsqlview>();
                    cfg.CreateMap<CreateUserDatabaseBindingModel, MySQL.tqquserdatabase>();
                    // This sort-by map goes from a view model to an entity, the reverse of the
                    // usual view-model direction, and appears only in the MySQL block.
                    cfg.CreateMap<GetQuerySortByListViewModel, MySQL.tqqsqlcreatorsortby>();
                    cfg.CreateMap<MySQL.tqqaspnetrole, GetRoleViewModel>();
                    cfg.CreateMap<MySQL.tqqaspnetrole, GetSecurityRoleViewModel>();
                    // The same explicit SecurityOptions link as on the SQL Server side, here from
                    // the lower-case tqqsecurityoptions navigation.
                    cfg.CreateMap<MySQL.tqqaspnetuser, GetSecurityUserViewModel>().ForMember(d => d.SecurityOptions, o => o.MapFrom(e => e.tqqsecurityoptions));
                    // The SQL Server and MySQL user entities map to Identity.AspNetUser; the
                    // PostgreSQL block declares no such map.
                    cfg.CreateMap<MySQL.tqqaspnetuser, Identity.AspNetUser>();
                    cfg.CreateMap<MySQL.tqqaspnetuser, UserInfoCore>();
                    cfg.CreateMap<MySQL.tqqdatabase, GetDatabaseViewModel>();
                    cfg.CreateMap<MySQL.tqqjointype, GetJoinTypeViewModel>();
                    cfg.CreateMap<MySQL.tqqpermission, GetPermissionViewModel>();
                    cfg.CreateMap<MySQL.tqqsecurityoption, GetSecurityOptionViewModel>();
                    cfg.CreateMap<MySQL.tqqsqldatatype, GetSQLDataTypeViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlexec, GetCreatedQueryDetailViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlexec, GetQueryUsingViewViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlexec, GetUseQueryDetailViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlexec, GetUseQueryViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlfunctioncategory, GetFunctionCategoryModel>();
                    cfg.CreateMap<MySQL.tqqsqlview, GetCreatedViewDetailViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlview, GetImportedViewDetailViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlview, GetViewManageViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlview, ViewToUseViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlviewcolumn, GetViewColumnListViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlviewcondition, GetViewConditionListViewModel>();
                    cfg.CreateMap<MySQL.tqqsqlviewtable, GetViewTableListViewModel>();
                    cfg.CreateMap<UpdateCreatedQueryBindingModel, MySQL.tqqsqlexec>();
                    cfg.CreateMap<UpdateCreatedViewBindingModel, MySQL.tqqsqlview>();
                    cfg.CreateMap<ViewColumnListBindingModel, MySQL.tqqsqlviewcolumn>();
                    cfg.CreateMap<ViewConditionListBindingModel, MySQL.tqqsqlviewcondition>();
                    cfg.CreateMap<ViewJoinColumnBindingModel, MySQL.tqqsqlviewjoincolumn>();
                    cfg.CreateMap<ViewTableListBindingModel, MySQL.tqqsqlviewtable>();

                    // PostgreSQL entities
                    cfg.CreateMap<AddCreatedQueryBindingModel, PostgreSQL.tQQSQLExec>();
                    cfg.CreateMap<AddCreatedViewBindingModel, PostgreSQL.tQQSQLView>();
                    cfg.CreateMap<CreateUserDatabaseBindingModel, PostgreSQL.tQQUserDatabase>();
                    cfg.CreateMap<PostgreSQL.tQQAspNetRole, GetRoleViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQAspNetRole, GetSecurityRoleViewModel>();
                    // The PostgreSQL user entity uses the same SecurityOptions link as the other
                    // two families.
                    cfg.CreateMap<PostgreSQL.tQQAspNetUser, GetSecurityUserViewModel>().ForMember(d => d.SecurityOptions, o => o.MapFrom(e => e.tQQSecurityOptions));
                    cfg.CreateMap<PostgreSQL.tQQAspNetUser, UserInfoCore>();
                    cfg.CreateMap<PostgreSQL.tQQDatabase, GetDatabaseViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQJoinType, GetJoinTypeViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQPermission, GetPermissionViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLDataType, GetSQLDataTypeViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLExec, GetCreatedQueryDetailViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLExec, GetQueryUsingViewViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLExec, GetUseQueryDetailViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLExec, GetUseQueryViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLFunctionCategory, GetFunctionCategoryModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLView, GetCreatedViewDetailViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLView, GetImportedViewDetailViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLView, GetViewManageViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLView, ViewToUseViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLViewColumn, GetViewColumnListViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLViewCondition, GetViewConditionListViewModel>();
                    // As on the SQL Server side, PostgreSQL conditions map in both directions.
                    cfg.CreateMap<PostgreSQL.tQQSQLViewCondition, ViewConditionListBindingModel>();
                    cfg.CreateMap<PostgreSQL.tQQSQLViewTable, GetViewTableListViewModel>();
                    cfg.CreateMap<PostgreSQL.tQQSecurityOption, GetSecurityOptionViewModel>();
                    cfg.CreateMap<QueryParameterListBindingModel, PostgreSQL.tQQSQLCreatorParam>();
                    cfg.CreateMap<QueryParameterListBindingModel, PostgreSQL.tQQSQLExecParam>();
                    cfg.CreateMap<UpdateCreatedQueryBindingModel, PostgreSQL.tQQSQLExec>();
                    cfg.CreateMap<UpdateCreatedViewBindingModel, PostgreSQL.tQQSQLView>();
                    cfg.CreateMap<ViewColumnListBindingModel, PostgreSQL.tQQSQLViewColumn>();
                    cfg.CreateMap<ViewConditionListBindingModel, PostgreSQL.tQQSQLViewCondition>();
                    cfg.CreateMap<ViewJoinColumnBindingModel, PostgreSQL.tQQSQLViewJoinColumn>();
                    cfg.CreateMap<ViewTableListBindingModel, PostgreSQL.tQQSQLViewTable>();

                    // Identity
                    cfg.CreateMap<Identity.AspNetUser, UserInfoCore>();
                });
                // If Initialize throws, this line is skipped, the flag stays false, and the next
                // Register call tries again.
                _registered = true;
            }
        }
    }
}
