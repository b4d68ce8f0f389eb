/*
 * Maps one external login of a user: the provider name and provider key, keyed together with
 * UserId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQAspNetUserLogins", Schema = "dbo")]
    public class tQQAspNetUserLogin
    {
        /// <summary>
        /// The Column orders fix the composite key's order as LoginProvider, ProviderKey, UserId; a
        /// key lookup such as Find must pass the values in that order.
        /// </summary>
        [Key, Column(Order = 0)]
        public string LoginProvider { get; set; }
        [Key, Column(Order = 1)]
        public string ProviderKey { get; set; }
        [Key, Column(Order = 2)]
        public string UserId { get; set; }

        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }
}
