/*
 * Maps one row of password rules: a default password, minimum length, character-class requirements
 * and expiry settings.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQDefaultPasswordSetting", Schema = "dbo")]
    public class tQQDefaultPasswordSetting
    {
        [Key]
        public int Id { get; set; }
        public string PasswordDefault { get; set; }
        public int RequireLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }
        /// <summary>
        /// PasswordEffectiveDays is paired with ApplyPasswordExpiration; both are plain values, and
        /// nothing here ties them together.
        /// </summary>
        public int PasswordEffectiveDays { get; set; }
        public bool ApplyPasswordExpiration { get; set; }
    }
}
