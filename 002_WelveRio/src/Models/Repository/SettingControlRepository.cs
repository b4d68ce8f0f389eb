/*
 * Reads and changes tQQControl rows on whichever of three databases ConnectionSQLModel.DBSystem
 * names, with one body of code. Each public method first checks the caller's Settings Admin level,
 * then UseContext opens the matching context and hands the work that context plus the entity's
 * runtime type. The work reaches entities only through the non-generic DbContext.Set(Type),
 * reflection and dynamic LINQ strings. Column names therefore appear as literals that each entity
 * class must carry. Create and Update stamp the bookkeeping columns themselves.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// The setting controls: the rows of tQQControl (source server, saved-objects folder, limits,
    /// token lifetime). The three database systems hold the same columns, so one body serves them
    /// all through the context of the configured DBSystem. Reading needs Settings Admin - View,
    /// changing needs Settings Admin - Use.
    /// </summary>
    public class SettingControlRepository : ISettingControlRepository
    {
        /// <summary>
        /// Columns the client cannot set: the key and the bookkeeping written here.
        /// </summary>
        private static readonly string[] ProtectedColumns = { "ControlId", "DateCreated", "CreatedBy", "DateLastChanged", "ChangedBy" };

        /// <summary>
        /// Only the factory matching DBSystem is used in a given call; the other two are held but
        /// left untouched then.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sQLServerPELRIMEXDbContext;
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;
        private readonly IUtilityWrapper _utilityWrapper;

        public SettingControlRepository(ISQLServerPELRIMEXDbContext sQLServerPELRIMEXDbContext, IMySQLEQQDbContext mySQLEQQDbContext,
            IPostgreSQLEQQDbContext postgreSQLEQQDbContext, IUtilityWrapper utilityWrapper)
        {
            _sQLServerPELRIMEXDbContext = sQLServerPELRIMEXDbContext;
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
            _utilityWrapper = utilityWrapper;
        }

        public GetSettingControlViewModel GetSettingControl(int Id, string userId)
        {
            // The role check comes before any context opens, so a caller without the level throws
            // without touching the database.
            VerifyRole(userId, Constants.PELRIMEXPermissionLevel.View);
            return UseContext((context, entityType) =>
            {
                // A missing Id throws "Setting control is not found." rather than returning an
                // empty model.
                object entity = FindControl(context, entityType, Id);
                return Copy(entity, new GetSettingControlViewModel());
            });
        }

        public GetSettingControlsViewModel GetSettingControls(QueryModel model, string userId)
        {
            VerifyRole(userId, Constants.PELRIMEXPermissionLevel.View);
            return UseContext((context, entityType) =>
            {
                // The non-generic set lets one body query whichever entity type UseContext passes.
                IQueryable query = context.Set(entityType);

                if (model.Filters != null)
                {
                    // Field names and values become dynamic LINQ conditions through
                    // Utility.GetWhereConditionString. Blank values are skipped, and with none
                    // left the query is not narrowed.
                    List<string> conditions = model.Filters
                        .Where(f => !string.IsNullOrEmpty(f.FilterValue))
                        .Select(f => Utility.GetWhereConditionString(entityType, f.FieldName, f.FilterValue, null))
                        .ToList();
                    if (conditions.Count > 0)
                    {
                        query = query.Where(string.Join(" AND ", conditions));
                    }
                }

                // Ordering is always applied, by ControlId when none is asked for, since Entity
                // Framework pages only sorted queries with Skip.
                query = query.OrderBy(model.Order != null ? GetOrdering(entityType, model.Order.FieldName, model.Order.Type) : "ControlId");

                // Counted after filtering and before paging. Page 2 with Count 10 returns rows 11
                // to 20; GetAll returns all rows and reports page 1.
                int totalItems = query.Count();
                if (model.GetAll)
                {
                    model.Page = 1;
                }
                else
                {
                    query = query.Skip((model.Page - 1) * model.Count).Take(model.Count);
                }

                var data = new List<GetSettingControlViewModel>();
                // Enumerating executes the query; each entity is copied by property name into a
                // fresh view model.
                foreach (object entity in query)
                {
                    data.Add(Copy(entity, new GetSettingControlViewModel()));
                }
                return new GetSettingControlsViewModel
                {
                    Data = data,
                    ItemPerPage = model.Count,
                    TotalItems = totalItems,
                    CurrentPage = model.Page
                };
            });
        }

        /// <summary>
        /// Adds a control row that is not the default; its settings are then filled in through
        /// UpdateSettingControl.
        /// </summary>
        public CreateSettingControlViewModel CreateSettingControl(CreateSettingControlBindingModel model, string userId)
        {
            VerifyRole(userId, Constants.PELRIMEXPermissionLevel.Use);
            return UseContext((context, entityType) =>
            {
                // Created by reflection, so the entity class needs a parameterless constructor;
                // columns not set below keep their defaults.
                object entity = Activator.CreateInstance(entityType);
                // One timestamp serves both dates, so a new row has DateCreated equal to
                // DateLastChanged.
                DateTime now = DateTime.Now;
                SetValue(entity, "IsDefault", false);
                SetValue(entity, "DateCreated", now);
                SetValue(entity, "DateLastChanged", now);
                SetValue(entity, "CreatedBy", userId);
                SetValue(entity, "ChangedBy", userId);
                context.Set(entityType).Add(entity);
                context.SaveChanges();
                // ControlId is read only after SaveChanges, once any store-generated key has been
                // written back to the entity.
                return new CreateSettingControlViewModel { Id = (int)entityType.GetProperty("ControlId").GetValue(entity) };
            });
        }

        public bool UpdateSettingControl(UpdateSettingControlBindingModel model, string userId)
        {
            VerifyRole(userId, Constants.PELRIMEXPermissionLevel.Use);
            return UseContext((context, entityType) =>
            {
                object entity = FindControl(context, entityType, model.ControlId);
                // Every other readable model property with a matching, assignable entity property
                // is copied, nulls included, so a model field left unset overwrites its column.
                Copy(model, entity, ProtectedColumns);
                // The bookkeeping columns are written only here, after the copy that skipped them.
                SetValue(entity, "DateLastChanged", DateTime.Now);
                SetValue(entity, "ChangedBy", userId);
                context.SaveChanges();
                return true;
            });
        }

        public bool DeleteSettingControl(int Id, string userId)
        {
            VerifyRole(userId, Constants.PELRIMEXPermissionLevel.Use);
            return UseContext((context, entityType) =>
            {
                object entity = FindControl(context, entityType, Id);
                // Find loaded the entity into this context, so the context tracks it and
                // SaveChanges issues the delete.
                context.Set(entityType).Remove(entity);
                context.SaveChanges();
                return true;
            });
        }

        private void VerifyRole(string userId, Constants.PELRIMEXPermissionLevel level)
        {
            Constants.PELRIMEXRole role = Constants.PELRIMEXRole.SettingsAdmin;
            // The role is fixed at Settings Admin; only the level varies, View for reads and Use
            // for changes. The error message names both the role's description and the level.
            if (!_utilityWrapper.VerifyUserRole(userId, role, level))
            {
                throw new Exception(string.Format("Requires role level '{0} - {1}' for this action.", Utility.GetEnumDescription(role), level.ToString()));
            }
        }

        /// <summary>
        /// Runs the work on a new context of the configured database system, with the type of its
        /// tQQControl entity, and disposes the context afterwards.
        /// </summary>
        private T UseContext<T>(Func<DbContext, Type, T> work)
        {
            // DBSystem is read on every call, so each operation follows the current setting.
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    using (DbContext context = _sQLServerPELRIMEXDbContext.Create())
                    {
                        return work(context, typeof(ModelContexts.SQLServerContext.tQQControl));
                    }
                case Constants.DBSystemName.MySQL:
                    using (DbContext context = _mySQLEQQDbContext.Create())
                    {
                        // The MySQL entity class is named in lower case; the other two use
                        // tQQControl.
                        return work(context, typeof(ModelContexts.MySQLContext.tqqcontrol));
                    }
                case Constants.DBSystemName.PostgreSQL:
                    using (DbContext context = _postgreSQLEQQDbContext.Create())
                    {
                        return work(context, typeof(ModelContexts.PostgreSQLContext.tQQControl));
                    }
                default:
                    // Any other DBSystem value throws before a context is created.
                    throw new ArgumentException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        private static object FindControl(DbContext context, Type entityType, int id)
        {
            // Find looks up by primary key, checking entities the context already tracks before
            // querying.
            object entity = context.Set(entityType).Find(id);
            if (entity == null)
            {
                throw new Exception(string.Format("{0} is not found.", "Setting control"));
            }
            return entity;
        }

        /// <summary>
        /// Copies every readable property of source onto the writable property of the same name
        /// and type of target, except the names listed.
        /// </summary>
        private static T Copy<T>(object source, T target, params string[] except)
        {
            foreach (PropertyInfo from in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!from.CanRead || except.Contains(from.Name))
                {
                    continue;
                }
                PropertyInfo to = target.GetType().GetProperty(from.Name, BindingFlags.Public | BindingFlags.Instance);
                // Assignability governs the copy. An int source fills an int? target, but an int?
                // source is skipped for an int target, and a name present on only one side is
                // ignored.
                if (to != null && to.CanWrite && to.PropertyType.IsAssignableFrom(from.PropertyType))
                {
                    to.SetValue(target, from.GetValue(source));
                }
            }
            return target;
        }

        private static void SetValue(object entity, string propertyName, object value)
        {
            // Each name used here must exist on all three tQQControl entity types; otherwise
            // GetProperty returns null and the call fails.
            entity.GetType().GetProperty(propertyName).SetValue(entity, value);
        }

        private static string GetOrdering(Type entityType, string fieldName, string direction)
        {
            PropertyInfo property = entityType.GetProperty((fieldName ?? string.Empty).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                throw new ArgumentException("Unknown order field: " + fieldName, "fieldName");
            }
            string dir = (direction ?? string.Empty).Trim().ToLowerInvariant();
            // Direction is lowercased before the check, so "DESC" passes and is passed on as
            // "desc".
            if (dir != string.Empty && dir != "asc" && dir != "ascending" && dir != "desc" && dir != "descending")
            {
                throw new ArgumentException("Unknown order direction: " + direction, "direction");
            }
            // With no direction, only the name is returned, which dynamic LINQ sorts ascending.
            return dir == string.Empty ? property.Name : property.Name + " " + dir;
        }
    }
}
