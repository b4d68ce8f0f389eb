/*
 * Entity for the tqqdefaultpasswordsetting table, holding a default password, a required length
 * and character-class rules for passwords, and a number of effective days with a flag that turns
 * password expiration on.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqdefaultpasswordsetting")]
    public class tqqdefaultpasswordsetting
    {
        [Key]
        public int Id { get; set; }
        public string PasswordDefault { get; set; }
        public int RequireLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        public int PasswordEffectiveDays { get; set; }
        public bool ApplyPasswordExpiration { get; set; }
    }
}
