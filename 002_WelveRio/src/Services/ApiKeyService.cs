/*
 * Issues, lists, revokes, rotates and checks API keys for users, with every record stored through
 * the injected repository. Create and Rotate both call BuildKeyMaterial, which generates a random
 * public key id and secret, joins them as "keyId.secret" and puts only a hash of the secret into
 * the entity; the plaintext composite goes back to the caller in the result. ValidateKeyAsync
 * reverses this: it splits at the first dot, loads the record by key id, then checks active state,
 * expiry and the hash. Revocation and rotation keep rows and only set IsActive to false.
 */
using WelveRio.Helpers;
using static WelveRio.Helpers.Constants;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Services.IServices;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Services
{
    /// <summary>
    /// Business logic for PELRIMEX API key lifecycle management.
    /// Handles key creation, validation, revocation, and rotation.
    /// </summary>
    public class ApiKeyService : IApiKeyService
    {
        /// <summary>
        /// Checked only in CreateKeyAsync; RotateKeyAsync does not consult it.
        /// </summary>
        private const int MaxActiveKeysPerUser = 5;
        /// <summary>
        /// Used when CreateKeyAsync gets no expiry and always in RotateKeyAsync, so a key made now
        /// expires 180 days later.
        /// </summary>
        private const int DefaultExpirationDays = 180;

        private readonly IApiKeyRepository _repository;

        public ApiKeyService(IApiKeyRepository repository)
        {
            _repository = repository;
        }

        public async Task<CreateApiKeyResultViewModel> CreateKeyAsync(
            string userId,
            string displayName = null,
            DateTime? expiresAt = null)
        {
            // One timestamp serves the expiry check, the active-key count and the default expiry,
            // so all three agree.
            var now = DateTime.UtcNow;

            // Validate expiry if caller specified one.
            if (expiresAt.HasValue && expiresAt.Value <= now)
                throw new ArgumentException("API key expiration must be a future date.");

            // Enforce per-user cap.
            var activeCount = await _repository.CountActiveKeysByUserIdAsync(userId, now);
            // With five keys counted as active at now, a sixth request throws before any key
            // material is generated.
            if (activeCount >= MaxActiveKeysPerUser)
                throw new InvalidOperationException(
                    $"You can only have {MaxActiveKeysPerUser} active API keys. Revoke an existing key first.");

            // A caller-supplied expiry is kept as given; otherwise the key lasts
            // DefaultExpirationDays from now.
            var effectiveExpiry = expiresAt.HasValue ? expiresAt.GetValueOrDefault() : now.AddDays(DefaultExpirationDays);

            BuildKeyMaterial(userId, displayName, effectiveExpiry,
                out var compositeKey, out var entity);

            // KeyInfo is mapped from the record the repository returns rather than from the entity
            // built here, so it carries the ApiKeyId that record holds.
            var created = await _repository.CreateAsync(entity);

            return new CreateApiKeyResultViewModel
            {
                CompositeKey = compositeKey,
                KeyInfo      = MapToViewModel(created)
            };
        }

        public async Task<System.Collections.Generic.List<ApiKeyViewModel>> GetKeysAsync(string userId)
        {
            var keys = await _repository.GetAllKeysByUserIdAsync(userId);
            // Each record is mapped through MapToViewModel, so the list shows the same fields as
            // create and rotate results.
            return keys.Select(MapToViewModel).ToList();
        }

        public async Task<bool> RevokeKeyAsync(int apiKeyId, string userId)
        {
            // The lookup needs both the id and the owning user, so another user's key yields false
            // just like a missing one.
            var key = await _repository.GetByApiKeyIdAndUserIdAsync(apiKeyId, userId);
            if (key == null)
                return false;

            // The row is kept and only deactivated; an already inactive key is updated again, and
            // the repository's result is returned.
            key.IsActive = false;
            key.DateLastChanged = DateTime.UtcNow;
            return await _repository.UpdateAsync(key);
        }

        public async Task<RotateApiKeyResultViewModel> RotateKeyAsync(int apiKeyId, string userId)
        {
            var now = DateTime.UtcNow;

            var existing = await _repository.GetByApiKeyIdAndUserIdAsync(apiKeyId, userId);
            // Unlike revocation, a missing or already inactive key throws here instead of
            // returning false.
            if (existing == null || !existing.IsActive)
                throw new InvalidOperationException("API key not found or already revoked.");

            // The replacement keeps the old display name but gets a fresh 180-day expiry, not the
            // old key's expiry.
            BuildKeyMaterial(userId, existing.DisplayName, now.AddDays(DefaultExpirationDays),
                out var compositeKey, out var entity);

            var created = await _repository.CreateAsync(entity);

            // The new key is stored before the old one is deactivated, so if creation throws the
            // old key stays active; between the two writes both keys are active.
            existing.IsActive = false;
            existing.DateLastChanged = now;
            await _repository.UpdateAsync(existing);

            return new RotateApiKeyResultViewModel
            {
                CompositeKey = compositeKey,
                KeyInfo      = MapToViewModel(created)
            };
        }

        /// <summary>
        /// Each rejection below returns null instead of throwing, so callers get the same result
        /// for malformed, unknown, revoked, expired or wrong keys.
        /// </summary>
        public async Task<ValidatedApiKeyResult> ValidateKeyAsync(string compositeKey)
        {
            // Split on FIRST '.' only — Base64Url secret never contains a dot,
            // so the first dot is always the separator.
            if (string.IsNullOrEmpty(compositeKey) || !compositeKey.Contains('.'))
                return null;

            // For "a1b2c3d4e5f6.Xy_..." keyId is "a1b2c3d4e5f6" and secret is everything after the
            // first dot.
            var dotIndex = compositeKey.IndexOf('.');
            var keyId    = compositeKey.Substring(0, dotIndex);
            var secret   = compositeKey.Substring(dotIndex + 1);

            // Rejects inputs such as ".abc" or "abc." where one side of the dot is empty.
            if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(secret))
                return null;

            // Only the public key id is used for the lookup; the owner comes from the stored
            // record, not from the caller.
            var record = await _repository.GetByKeyIdAsync(keyId);
            if (record == null || !record.IsActive)
                return null;

            // A record without ExpiresAt never expires here; keys built by this class always carry
            // one.
            if (record.ExpiresAt.HasValue && record.ExpiresAt.Value <= DateTime.UtcNow)
                return null;

            // Verify secret against the stored hash.
            try
            {
                // Any exception during verification is treated the same as a non-matching secret.
                if (!ApiKeyHashHelper.Verify(record.SecretHash, secret))
                    return null;
            }
            catch
            {
                return null;
            }

            // Fire-and-forget last-used update — never blocks the API response.
            var keyIdCopy = keyId;
            // The update is queued on the thread pool and not awaited, so validation returns at
            // once and any failure of the update is swallowed.
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try { await _repository.UpdateLastUsedAtAsync(keyIdCopy, DateTime.UtcNow); }
                catch { /* best-effort */ }
            });

            // Only identity fields are returned; neither the secret nor its hash leaves this
            // method.
            return new ValidatedApiKeyResult
            {
                ApiKeyId    = record.ApiKeyId,
                KeyId       = record.KeyId,
                UserId      = record.UserId,
                DisplayName = record.DisplayName
            };
        }

        // ── Private helpers ──────────────────────────────────────────────────────

        /// <summary>
        /// Builds key material for a new API key entity.
        /// Splits on an invariant: keyId = 12 lowercase hex chars (no dots),
        /// secret = Base64Url 32 bytes (no dots) — so IndexOf('.') is always
        /// the exact separator.
        /// </summary>
        private void BuildKeyMaterial(
            string userId,
            string displayName,
            DateTime? expiresAt,
            out string compositeKey,
            out tQQApiKey entity)
        {
            var keyIdBytes = new byte[6];  // 6 bytes → 12 hex chars
            var secretBytes = new byte[32]; // 32 bytes → Base64Url (always 43 chars, no padding)

            // A cryptographic random generator fills both buffers and is disposed right after.
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(keyIdBytes);
                rng.GetBytes(secretBytes);
            }

            // Key ID: 12 lowercase hex chars — guaranteed no dots.
            var keyId = BitConverter.ToString(keyIdBytes).Replace("-", "").ToLowerInvariant();

            // Secret: Base64Url(32 bytes) = always 43 chars, no dots, no padding.
            var secret = Base64UrlEncode(secretBytes);

            // 12 hex characters, a dot and 43 Base64Url characters make the composite always 56
            // long, so the suffix below is always the last 8 characters of the secret.
            compositeKey = $"{keyId}.{secret}";

            // Last 8 chars of composite key for UI hint.
            var suffix = compositeKey.Length >= 8
                ? compositeKey.Substring(compositeKey.Length - 8)
                : compositeKey;

            // Only this hash is persisted; the plaintext secret exists only in compositeKey, which
            // goes back to the caller of Create or Rotate.
            var secretHash = ApiKeyHashHelper.Hash(secret);

            // CreatedAt and DateLastChanged read the clock again, so they can differ slightly from
            // the now used for the expiry.
            entity = new tQQApiKey
            {
                KeyId            = keyId,
                SecretHash       = secretHash,
                KeySuffix        = suffix,
                UserId           = userId,
                DisplayName      = displayName,
                IsActive         = true,
                ExpiresAt        = expiresAt,
                CreatedAt        = DateTime.UtcNow,
                DateLastChanged  = DateTime.UtcNow
            };
        }

        private static string Base64UrlEncode(byte[] data)
        {
            // 32 bytes encode to 44 standard Base64 characters ending in one '='; trimming it and
            // swapping '+' and '/' for '-' and '_' leaves 43 URL-safe characters.
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Shared by create, rotate and list, so all three expose the same fields.
        /// </summary>
        private static ApiKeyViewModel MapToViewModel(tQQApiKey key)
        {
            // Never include SecretHash in the view model.
            return new ApiKeyViewModel
            {
                ApiKeyId    = key.ApiKeyId,
                KeyId       = key.KeyId,
                KeySuffix   = key.KeySuffix,
                DisplayName = key.DisplayName,
                IsActive    = key.IsActive,
                ExpiresAt   = key.ExpiresAt,
                CreatedAt   = key.CreatedAt,
                LastUsedAt  = key.LastUsedAt
            };
        }
    }
}
