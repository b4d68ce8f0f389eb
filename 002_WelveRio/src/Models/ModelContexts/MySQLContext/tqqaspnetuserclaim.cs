/*
 * Entity for the tqqaspnetuserclaims table: one claim type and value for a user, keyed by its own
 * integer Id, so one user can hold many claims.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqaspnetuserclaims")]
    public class tqqaspnetuserclaim
    {
        [Key]
        public int Id { get; set; }
        public string UserId { get; set; }
        public string ClaimType { get; set; }
        public string ClaimValue { get; set; }

        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }
    }
}
