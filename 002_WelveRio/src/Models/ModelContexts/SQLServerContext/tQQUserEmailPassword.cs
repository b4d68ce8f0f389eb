using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Encrypted password kept for a user whose password was set by an administrator.
    /// </summary>
    [Table("tQQUserEmailPassword", Schema = "dbo")]
    public class tQQUserEmailPassword
    {
        [Key]
        public int Id { get; set; }

        public string UserId { get; set; }

        public string Email { get; set; }

        public string xPassword { get; set; }
    }
}
