using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// E-mail template; TemplateUsage names where it is used and GUIDPattern identifies it to the mail connector.
    /// </summary>
    [Table("tQQEmailTemplate", Schema = "dbo")]
    public class tQQEmailTemplate
    {
        [Key]
        public int Id { get; set; }

        public string TemplateUsage { get; set; }

        public string GUIDPattern { get; set; }
    }
}
