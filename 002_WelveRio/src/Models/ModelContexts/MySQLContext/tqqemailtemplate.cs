using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    /// <summary>
    /// E-mail template; TemplateUsage names where it is used and GUIDPattern identifies it to the mail connector.
    /// </summary>
    [Table("tqqemailtemplate")]
    public class tqqemailtemplate
    {
        [Key]
        public int Id { get; set; }

        public string TemplateUsage { get; set; }

        public string GUIDPattern { get; set; }
    }
}
