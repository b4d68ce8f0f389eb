using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Storage of API keys (tQQApiKey). Every database system exchanges the SQL Server entity
    /// class as its data-transfer shape.
    /// </summary>
    public interface IApiKeyRepository
    {
        Task<tQQApiKey> GetByKeyIdAsync(string keyId);
        Task<List<tQQApiKey>> GetActiveKeysByUserIdAsync(string userId, DateTime now);
        Task<int> CountActiveKeysByUserIdAsync(string userId, DateTime now);
        Task<List<tQQApiKey>> GetAllKeysByUserIdAsync(string userId);
        Task<tQQApiKey> GetByApiKeyIdAndUserIdAsync(int apiKeyId, string userId);
        Task<tQQApiKey> CreateAsync(tQQApiKey entity);
        Task<bool> UpdateAsync(tQQApiKey entity);
        Task UpdateLastUsedAtAsync(string keyId, DateTime lastUsedAt);
    }
}
