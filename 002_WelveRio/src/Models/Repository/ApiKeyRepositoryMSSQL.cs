/*
 * Stores and looks up API key rows in SQL Server through Entity Framework. Every method asks the
 * injected factory for a new context, runs one query or save inside a using block and disposes it,
 * so no entity stays tracked between calls. Whether a key counts as active depends on a clock
 * value the caller passes in, and the two active-key queries apply the same test.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Threading.Tasks;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// MSSQL implementation of API Key Repository
    /// </summary>
    public class ApiKeyRepositoryMSSQL : IApiKeyRepository
    {
        /// <summary>
        /// Used only to create contexts; it is shared by all methods and never disposed here.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _dbContext;

        public ApiKeyRepositoryMSSQL(ISQLServerPELRIMEXDbContext dbContext)
        {
            _dbContext = dbContext;
        }


        public async Task<tQQApiKey> GetByKeyIdAsync(string keyId)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                return await context.tQQApiKeys.FirstOrDefaultAsync(k => k.KeyId == keyId);
            }
        }

        /// <summary>
        /// A key is active when IsActive is set and it has no expiry or expires strictly after now,
        /// so a key expiring exactly at now is left out. Results are newest first by CreatedAt.
        /// </summary>
        public async Task<List<tQQApiKey>> GetActiveKeysByUserIdAsync(string userId, DateTime now)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                return await context.tQQApiKeys
                    .Where(k => k.UserId == userId &&
                               k.IsActive &&
                               (k.ExpiresAt == null || k.ExpiresAt > now))
                    .OrderByDescending(k => k.CreatedAt)
                    .ToListAsync();
            }
        }

        /// <summary>
        /// Applies the same active test as GetActiveKeysByUserIdAsync, but counts in the database
        /// instead of loading rows.
        /// </summary>
        public async Task<int> CountActiveKeysByUserIdAsync(string userId, DateTime now)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                return await context.tQQApiKeys
                    .CountAsync(k => k.UserId == userId &&
                                    k.IsActive &&
                                    (k.ExpiresAt == null || k.ExpiresAt > now));
            }
        }

        public async Task<List<tQQApiKey>> GetAllKeysByUserIdAsync(string userId)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                return await context.tQQApiKeys
                    .Where(k => k.UserId == userId)
                    .OrderByDescending(k => k.CreatedAt)
                    .ToListAsync();
            }
        }

        /// <summary>
        /// Matching on both ids means a key owned by another user yields null, the same as a
        /// missing key.
        /// </summary>
        public async Task<tQQApiKey> GetByApiKeyIdAndUserIdAsync(int apiKeyId, string userId)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                return await context.tQQApiKeys
                    .FirstOrDefaultAsync(k => k.ApiKeyId == apiKeyId && k.UserId == userId);
            }
        }

        public async Task<tQQApiKey> CreateAsync(tQQApiKey entity)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                // The same instance that was passed in is returned after SaveChangesAsync, so any
                // values EF writes back on save are visible to the caller.
                context.tQQApiKeys.Add(entity);
                await context.SaveChangesAsync();
                return entity;
            }
        }

        public async Task<bool> UpdateAsync(tQQApiKey entity)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                // The row is found by ApiKeyId alone; UserId on the incoming entity is neither
                // checked nor copied. When no row matches, false is returned without saving.
                var existing = await context.tQQApiKeys.FirstOrDefaultAsync(k => k.ApiKeyId == entity.ApiKeyId);
                if (existing == null) return false;

                // Update only the fields that should be changed
                existing.IsActive = entity.IsActive;
                existing.DisplayName = entity.DisplayName;
                existing.LastUsedAt = entity.LastUsedAt;
                existing.DateLastChanged = entity.DateLastChanged;

                await context.SaveChangesAsync();
                return true;
            }
        }

        public async Task UpdateLastUsedAtAsync(string keyId, DateTime lastUsedAt)
        {
            using (SQLServerEQQueryEntities context = _dbContext.Create())
            {
                // An unknown KeyId is ignored: nothing is saved and no error is raised, so callers
                // cannot tell a miss from a success.
                var key = await context.tQQApiKeys.FirstOrDefaultAsync(k => k.KeyId == keyId);
                if (key != null)
                {
                    key.LastUsedAt = lastUsedAt;
                    await context.SaveChangesAsync();
                }
            }
        }
    }
}
