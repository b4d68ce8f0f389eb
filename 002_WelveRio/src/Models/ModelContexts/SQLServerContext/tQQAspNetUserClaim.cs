/*
 * Maps one claim (type and value) held by a user, linked through UserId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQAspNetUserClaims", Schema = "dbo")]
    public class tQQAspNetUserClaim
    {
        /// <summary>
        /// A single int key, which EF by convention makes a database identity.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public string UserId { get; set; }
        public string ClaimType { get; set; }
        public string ClaimValue { get; set; }

        /// <summary>
        /// Makes UserId the foreign key for this navigation.
        /// </summary>
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }
    }
}
