using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Encrypted password kept for a user whose password was set by an administrator.
    /// </summary>
    [Table("tqqaspnetuserroleemailpassword")]
    public class tqqaspnetuserroleemailpassword
    {
        [Key]
        public int Id { get; set; }

        public string UserId { get; set; }

        public string Email { get; set; }

        public string xPassword { get; set; }
    }
}
