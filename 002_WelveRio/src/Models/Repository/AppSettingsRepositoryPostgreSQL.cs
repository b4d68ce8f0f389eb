/*
 * Keeps application settings in PostgreSQL, with each method opening its own context from the
 * injected factory and disposing it on exit. Reads see only active rows and fall back to a
 * supplied default, while saving inserts when the key is absent and otherwise updates the row
 * found, committing immediately. Listing maps active rows to AppSettingItem sorted by Category and
 * SettingKey. All exceptions are swallowed and replaced with a default, false or an empty list.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveRio.Models.Repository
{
    public class AppSettingsRepositoryPostgreSQL : AppSettingsRepositoryBase
    {
        /// <summary>
        /// The factory is the only shared state; every method builds and disposes its own context,
        /// so no tracked entities carry over between calls.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;

        public AppSettingsRepositoryPostgreSQL(IPostgreSQLEQQDbContext postgreSQLEQQDbContext)
        {
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
        }

        public override string GetSetting(string key, string defaultValue = null)
        {
            try
            {
                using (var context = _postgreSQLEQQDbContext.Create())
                {
                    // Inactive rows are filtered out, so a disabled key behaves as if absent.
                    var setting = context.tQQAppSettings
                        .Where(s => s.SettingKey == key && s.IsActive)
                        .FirstOrDefault();

                    // A null SettingValue is treated like a missing row and gives defaultValue; an
                    // empty string is returned unchanged.
                    return setting?.SettingValue ?? defaultValue;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public override bool SaveSetting(string key, string value, string category = null,
            string description = null, string dataType = "string", string modifiedBy = null)
        {
            try
            {
                using (var context = _postgreSQLEQQDbContext.Create())
                {
                    // IsActive is not checked here, so an inactive row is updated in place and
                    // keeps its inactive state, remaining invisible to GetSetting.
                    var setting = context.tQQAppSettings
                        .Where(s => s.SettingKey == key)
                        .FirstOrDefault();

                    if (setting == null)
                    {
                        // Create new setting
                        setting = new ModelContexts.PostgreSQLContext.tQQAppSetting
                        {
                            SettingKey = key,
                            SettingValue = value,
                            Category = category,
                            Description = description,
                            DataType = dataType,
                            ModifiedBy = modifiedBy,
                            CreatedDate = DateTime.UtcNow,
                            LastModifiedDate = DateTime.UtcNow
                        };
                        context.tQQAppSettings.Add(setting);
                    }
                    else
                    {
                        // Update existing setting
                        setting.SettingValue = value;
                        setting.LastModifiedDate = DateTime.UtcNow;
                        // ModifiedBy is set unconditionally, so a null argument erases the
                        // previous value; Category and Description change only when the new text
                        // is non-empty, and DataType is never updated.
                        setting.ModifiedBy = modifiedBy;
                        
                        if (!string.IsNullOrEmpty(category))
                            setting.Category = category;
                        if (!string.IsNullOrEmpty(description))
                            setting.Description = description;
                    }

                    // The insert or update is committed here; any error before or during this call
                    // is caught and reported as false.
                    context.SaveChanges();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override List<AppSettingItem> GetAllSettings()
        {
            var settings = new List<AppSettingItem>();
            try
            {
                using (var context = _postgreSQLEQQDbContext.Create())
                {
                    // settings is only reassigned after ToList succeeds, so on error the empty
                    // list from above is returned, which looks the same as having no active
                    // settings.
                    settings = context.tQQAppSettings
                        .Where(s => s.IsActive)
                        .OrderBy(s => s.Category)
                        .ThenBy(s => s.SettingKey)
                        .Select(s => new AppSettingItem
                        {
                            Id = s.Id,
                            SettingKey = s.SettingKey,
                            SettingValue = s.SettingValue,
                            Category = s.Category,
                            Description = s.Description,
                            DataType = s.DataType,
                            IsEncrypted = s.IsEncrypted,
                            LastModifiedDate = s.LastModifiedDate,
                            ModifiedBy = s.ModifiedBy
                        })
                        .ToList();
                }
            }
            catch (Exception)
            {
            }
            return settings;
        }
    }
}
