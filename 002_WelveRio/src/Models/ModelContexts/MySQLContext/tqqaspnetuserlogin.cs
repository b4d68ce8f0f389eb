/*
 * Entity for the tqqaspnetuserlogins table: an external login for a user, keyed by LoginProvider,
 * ProviderKey and UserId in that order, with UserId also the foreign key to the user.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqaspnetuserlogins")]
    public class tqqaspnetuserlogin
    {
        [Key]
        [Column(Order = 0)]
        public string LoginProvider { get; set; }

        [Key]
        [Column(Order = 1)]
        public string ProviderKey { get; set; }

        [Key]
        [Column(Order = 2)]
        public string UserId { get; set; }

        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }
    }
}
