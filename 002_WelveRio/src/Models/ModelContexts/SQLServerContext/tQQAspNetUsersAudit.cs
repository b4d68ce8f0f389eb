using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Audit row of an account action (e-mail sent, new password), with the caller's user agent and address.
    /// </summary>
    [Table("tQQAspNetUsersAudit", Schema = "dbo")]
    public class tQQAspNetUsersAudit
    {
        [Key]
        public int Id { get; set; }

        public string Audit_Action { get; set; }

        public string Audit_UserName { get; set; }

        public DateTime Audit_DateTime { get; set; }

        public string AccessFrom { get; set; }
    }
}
