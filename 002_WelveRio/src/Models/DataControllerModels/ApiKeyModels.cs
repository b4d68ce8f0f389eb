using System;

namespace WelveRio.Models.DataControllerModels
{
    /// <summary>
    /// An API key as listed to its owner; the secret is never part of it.
    /// </summary>
    public class ApiKeyViewModel
    {
        public int ApiKeyId { get; set; }
        public string KeyId { get; set; }
        public string KeySuffix { get; set; }
        public string DisplayName { get; set; }
        public bool IsActive { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
    }

    public class CreateApiKeyResultViewModel
    {
        /// <summary>
        /// The full key (id and secret) to send as X-API-Key; shown once, at creation.
        /// </summary>
        public string CompositeKey { get; set; }
        public ApiKeyViewModel KeyInfo { get; set; }
    }

    public class RotateApiKeyResultViewModel
    {
        public string CompositeKey { get; set; }
        public ApiKeyViewModel KeyInfo { get; set; }
    }

    public class ValidatedApiKeyResult
    {
        public int ApiKeyId { get; set; }
        public string KeyId { get; set; }
        public string UserId { get; set; }
        public string DisplayName { get; set; }
    }
}
