using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Invitation sent to an e-mail address that has no account yet.
    /// </summary>
    [Table("tQQPendingInvitation", Schema = "dbo")]
    public class tQQPendingInvitation
    {
        [Key]
        public int Id { get; set; }

        public string UserName { get; set; }

        public string email { get; set; }

        public string tempPassword { get; set; }

        public string inviteBy { get; set; }
    }
}
