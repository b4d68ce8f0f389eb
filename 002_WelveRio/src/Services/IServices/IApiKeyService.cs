/*
 * Manages per-user API keys. Create, list, revoke and rotate take the owner's userId, while
 * ValidateKeyAsync takes only the composite key string. Display name and expiry are optional on
 * creation.
 */
using WelveRio.Models.DataControllerModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelveRio.Services.IServices
{
    public interface IApiKeyService
    {
        Task<CreateApiKeyResultViewModel> CreateKeyAsync(string userId, string displayName = null, DateTime? expiresAt = null);
        Task<List<ApiKeyViewModel>> GetKeysAsync(string userId);
        Task<bool> RevokeKeyAsync(int apiKeyId, string userId);
        Task<RotateApiKeyResultViewModel> RotateKeyAsync(int apiKeyId, string userId);
        Task<ValidatedApiKeyResult> ValidateKeyAsync(string compositeKey);
    }
}
