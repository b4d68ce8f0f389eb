using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// Invitation sent to an e-mail address that has no account yet.
    /// </summary>
    [Table("tqqpendinginvitation")]
    public class tqqpendinginvitation
    {
        [Key]
        public int Id { get; set; }

        public string UserName { get; set; }

        public string email { get; set; }

        public string tempPassword { get; set; }

        public string inviteBy { get; set; }
    }
}
