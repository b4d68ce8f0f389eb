/*
 * Request bodies for creating, revoking and rotating API keys; the data annotations let model
 * validation reject an over-long display name or a missing key id.
 */
using System;

namespace WelveRio.Models.DataControllerModels
{
    public class CreateApiKeyBindingModel
    {
        [System.ComponentModel.DataAnnotations.MaxLength(256)]
        public string DisplayName { get; set; }

        public DateTime? ExpiresAt { get; set; }
    }

    public class RevokeApiKeyBindingModel
    {
        /// <summary>
        /// Using int? with Required makes an absent id fail validation instead of binding as 0.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public int? ApiKeyId { get; set; }
    }

    public class RotateApiKeyBindingModel
    {
        [System.ComponentModel.DataAnnotations.Required]
        public int? ApiKeyId { get; set; }
    }
}
