/*
 * Stores and reads API key records in MySQL through Entity Framework, converting each tqqapikey
 * row to and from the tQQApiKey object that the IApiKeyRepository methods take and return. Each
 * method asks the injected factory for a new context, runs one query or one save, and disposes the
 * context before it returns, so no tracked entity outlives a call. Active-key filtering takes the
 * caller's "now" as a parameter, so the listing and the count can share one clock reading. All
 * mapping goes through ToDto and ToEntity.
 */
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace WelveRio.Models.Repository
{
    public class ApiKeyRepositoryMySQL : IApiKeyRepository
    {
        /// <summary>
        /// Factory only; a context is created and disposed inside each method and never kept in a
        /// field.
        /// </summary>
        private readonly IMySQLEQQDbContext _dbContext;

        public ApiKeyRepositoryMySQL(IMySQLEQQDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Returns null when no row has this KeyId; otherwise the first match, mapped to tQQApiKey.
        /// </summary>
        public async Task<tQQApiKey> GetByKeyIdAsync(string keyId)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                tqqapikey entity = await context.tqqapikeys
                    .FirstOrDefaultAsync(k => k.KeyId == keyId);

                return entity == null ? null : ToDto(entity);
            }
        }

        /// <summary>
        /// A key counts as active when IsActive is set and ExpiresAt is null or strictly later than
        /// now: with now = 10:00, a key expiring at 10:00 is left out, 10:01 is kept, and null
        /// never expires. The newest keys come first.
        /// </summary>
        public async Task<List<tQQApiKey>> GetActiveKeysByUserIdAsync(string userId, DateTime now)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                List<tqqapikey> entities = await context.tqqapikeys
                    .Where(k => k.UserId == userId
                                && k.IsActive
                                && (k.ExpiresAt == null || k.ExpiresAt > now))
                    .OrderByDescending(k => k.CreatedAt)
                    .ToListAsync();

                return entities.Select(ToDto).ToList();
            }
        }

        /// <summary>
        /// Uses the same predicate as GetActiveKeysByUserIdAsync but counts in the database, so
        /// both must be changed together to keep the count equal to the list length.
        /// </summary>
        public async Task<int> CountActiveKeysByUserIdAsync(string userId, DateTime now)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                return await context.tqqapikeys
                    .CountAsync(k => k.UserId == userId
                                && k.IsActive
                                && (k.ExpiresAt == null || k.ExpiresAt > now));
            }
        }

        /// <summary>
        /// Ignores IsActive and ExpiresAt, so revoked and expired keys are included, newest first.
        /// </summary>
        public async Task<List<tQQApiKey>> GetAllKeysByUserIdAsync(string userId)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                List<tqqapikey> entities = await context.tqqapikeys
                    .Where(k => k.UserId == userId)
                    .OrderByDescending(k => k.CreatedAt)
                    .ToListAsync();

                return entities.Select(ToDto).ToList();
            }
        }

        /// <summary>
        /// Both the id and the owner must match, so a key that belongs to another user gives null,
        /// the same as a missing key.
        /// </summary>
        public async Task<tQQApiKey> GetByApiKeyIdAndUserIdAsync(int apiKeyId, string userId)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                tqqapikey entity = await context.tqqapikeys
                    .FirstOrDefaultAsync(k => k.ApiKeyId == apiKeyId
                                             && k.UserId == userId);

                return entity == null ? null : ToDto(entity);
            }
        }

        /// <summary>
        /// Returns the same dto instance it was given, mutated, rather than a new object.
        /// </summary>
        public async Task<tQQApiKey> CreateAsync(tQQApiKey dto)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                tqqapikey entity = ToEntity(dto);
                context.tqqapikeys.Add(entity);
                await context.SaveChangesAsync();
                // Read after SaveChangesAsync so that the id Entity Framework wrote back to the
                // entity reaches the caller.
                dto.ApiKeyId = entity.ApiKeyId;
                return dto;
            }
        }

        /// <summary>
        /// Looks the row up by ApiKeyId alone, with no owner check.
        /// </summary>
        public async Task<bool> UpdateAsync(tQQApiKey dto)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                tqqapikey existing = await context.tqqapikeys
                    .FirstOrDefaultAsync(k => k.ApiKeyId == dto.ApiKeyId);

                // false tells the caller that no row had that id and nothing was saved.
                if (existing == null) return false;

                // Only these four columns are copied; KeyId, SecretHash, KeySuffix, UserId,
                // ExpiresAt and CreatedAt keep their stored values whatever the dto holds.
                existing.IsActive = dto.IsActive;
                existing.DisplayName = dto.DisplayName;
                existing.LastUsedAt = dto.LastUsedAt;
                existing.DateLastChanged = dto.DateLastChanged;

                await context.SaveChangesAsync();
                return true;
            }
        }

        /// <summary>
        /// When no row has this KeyId, the method does nothing and reports nothing.
        /// </summary>
        public async Task UpdateLastUsedAtAsync(string keyId, DateTime lastUsedAt)
        {
            using (MySQLEQQueryEntities context = _dbContext.Create())
            {
                tqqapikey key = await context.tqqapikeys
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
        /// Field-for-field copy; a new column must be added here and in ToEntity, or it is silently
        /// dropped in one direction.
        /// </summary>
        private static tQQApiKey ToDto(tqqapikey e)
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
        /// Copies ApiKeyId as well, so whatever id the dto carries is set on the new entity before
        /// the insert.
        /// </summary>
        private static tqqapikey ToEntity(tQQApiKey dto)
        {
            return new tqqapikey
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
