/*
 * Persists API keys in PostgreSQL through Entity Framework and implements the same
 * IApiKeyRepository contract as the MySQL repository, with the same queries and mapping. Both the
 * PostgreSQL context namespace and the SQL Server context namespace define a tQQApiKey type, so
 * the aliases let tQQApiKey mean the SQL Server type that crosses the interface, while PgApiKey is
 * the PostgreSQL entity. Every public method opens its own context from the injected factory, does
 * one read or one save, and disposes it. Rows are converted at the boundary by ToDto and ToEntity,
 * so callers never see PgApiKey.
 */
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using tQQApiKey = WelveRio.Models.ModelContexts.SQLServerContext.tQQApiKey;
using PgApiKey = WelveRio.Models.ModelContexts.PostgreSQLContext.tQQApiKey;

namespace WelveRio.Models.Repository
{
    public class ApiKeyRepositoryPostgreSQL : IApiKeyRepository
    {
        /// <summary>
        /// Holds only the factory; contexts are short-lived and scoped to a single method call.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _dbContext;

        public ApiKeyRepositoryPostgreSQL(IPostgreSQLEQQDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// A missing KeyId gives null rather than an exception.
        /// </summary>
        public async Task<tQQApiKey> GetByKeyIdAsync(string keyId)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                PgApiKey entity = await context.tQQApiKeys
                    .FirstOrDefaultAsync(k => k.KeyId == keyId);

                return entity == null ? null : ToDto(entity);
            }
        }

        /// <summary>
        /// Keeps keys with IsActive true whose ExpiresAt is null or after now; expiry is exclusive,
        /// so ExpiresAt equal to now already counts as expired. The result is sorted newest
        /// CreatedAt first.
        /// </summary>
        public async Task<List<tQQApiKey>> GetActiveKeysByUserIdAsync(string userId, DateTime now)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                List<PgApiKey> entities = await context.tQQApiKeys
                    .Where(k => k.UserId == userId
                                && k.IsActive
                                && (k.ExpiresAt == null || k.ExpiresAt > now))
                    .OrderByDescending(k => k.CreatedAt)
                    .ToListAsync();

                return entities.Select(ToDto).ToList();
            }
        }

        /// <summary>
        /// The predicate duplicates GetActiveKeysByUserIdAsync and is counted in the database; if
        /// one filter is changed without the other, the list and the count disagree.
        /// </summary>
        public async Task<int> CountActiveKeysByUserIdAsync(string userId, DateTime now)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                return await context.tQQApiKeys
                    .CountAsync(k => k.UserId == userId
                                && k.IsActive
                                && (k.ExpiresAt == null || k.ExpiresAt > now));
            }
        }

        /// <summary>
        /// Returns every key of the user, including inactive and expired ones.
        /// </summary>
        public async Task<List<tQQApiKey>> GetAllKeysByUserIdAsync(string userId)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                List<PgApiKey> entities = await context.tQQApiKeys
                    .Where(k => k.UserId == userId)
                    .OrderByDescending(k => k.CreatedAt)
                    .ToListAsync();

                return entities.Select(ToDto).ToList();
            }
        }

        /// <summary>
        /// Matching on the owner too means another user's key id yields null, indistinguishable
        /// from a nonexistent id.
        /// </summary>
        public async Task<tQQApiKey> GetByApiKeyIdAndUserIdAsync(int apiKeyId, string userId)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                PgApiKey entity = await context.tQQApiKeys
                    .FirstOrDefaultAsync(k => k.ApiKeyId == apiKeyId
                                             && k.UserId == userId);

                return entity == null ? null : ToDto(entity);
            }
        }

        /// <summary>
        /// The caller's dto is updated in place and returned.
        /// </summary>
        public async Task<tQQApiKey> CreateAsync(tQQApiKey dto)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                PgApiKey entity = ToEntity(dto);
                context.tQQApiKeys.Add(entity);
                await context.SaveChangesAsync();
                // Only after SaveChangesAsync does the entity carry the id the insert wrote back,
                // so this copy must follow the save.
                dto.ApiKeyId = entity.ApiKeyId;
                return dto;
            }
        }

        /// <summary>
        /// Finds the row by ApiKeyId only; the user is not checked here.
        /// </summary>
        public async Task<bool> UpdateAsync(tQQApiKey dto)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                PgApiKey existing = await context.tQQApiKeys
                    .FirstOrDefaultAsync(k => k.ApiKeyId == dto.ApiKeyId);

                // A missing row is reported as false, and nothing is written.
                if (existing == null) return false;

                // Only these four fields are writable through this method; the other columns in
                // the dto are ignored.
                existing.IsActive = dto.IsActive;
                existing.DisplayName = dto.DisplayName;
                existing.LastUsedAt = dto.LastUsedAt;
                existing.DateLastChanged = dto.DateLastChanged;

                await context.SaveChangesAsync();
                return true;
            }
        }

        /// <summary>
        /// An unknown KeyId leaves the table untouched and raises no error.
        /// </summary>
        public async Task UpdateLastUsedAtAsync(string keyId, DateTime lastUsedAt)
        {
            using (PostgreSQLEQQueryEntities context = _dbContext.Create())
            {
                PgApiKey key = await context.tQQApiKeys
                    .FirstOrDefaultAsync(k => k.KeyId == keyId);

                if (key != null)
                {
                    key.LastUsedAt = lastUsedAt;
                    await context.SaveChangesAsync();
                }
            }
        }

        #region Mapping

        /// <summary>
        /// Copies every column one to one; any column added to the entity needs a line here and in
        /// ToEntity.
        /// </summary>
        private static tQQApiKey ToDto(PgApiKey e)
        {
            return new tQQApiKey
            {
                ApiKeyId = e.ApiKeyId,
                KeyId = e.KeyId,
                SecretHash = e.SecretHash,
                KeySuffix = e.KeySuffix,
                UserId = e.UserId,
                DisplayName = e.DisplayName,
                IsActive = e.IsActive,
                ExpiresAt = e.ExpiresAt,
                CreatedAt = e.CreatedAt,
                LastUsedAt = e.LastUsedAt,
                DateLastChanged = e.DateLastChanged
            };
        }

        /// <summary>
        /// Includes ApiKeyId, so the dto's id value goes into the entity that CreateAsync inserts.
        /// </summary>
        private static PgApiKey ToEntity(tQQApiKey dto)
        {
            return new PgApiKey
            {
                ApiKeyId = dto.ApiKeyId,
                KeyId = dto.KeyId,
                SecretHash = dto.SecretHash,
                KeySuffix = dto.KeySuffix,
                UserId = dto.UserId,
                DisplayName = dto.DisplayName,
                IsActive = dto.IsActive,
                ExpiresAt = dto.ExpiresAt,
                CreatedAt = dto.CreatedAt,
                LastUsedAt = dto.LastUsedAt,
                DateLastChanged = dto.DateLastChanged
            };
        }

        #endregion
    }
}
