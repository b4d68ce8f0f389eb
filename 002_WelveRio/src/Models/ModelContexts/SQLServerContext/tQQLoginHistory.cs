/*
 * Maps one login record: the user, the database, the client IP and when the login happened.
 */
namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Spatial;
    
    [Table("tQQLoginHistory", Schema = "dbo")]
    public class tQQLoginHistory
    {
        [Key]
        public int Id { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// A non-nullable foreign key, so each record must name an existing tQQDatabase row.
        /// </summary>
        public int DatabaseId { get; set; }
        public string IPAddress { get; set; }
        public DateTime LoginDate { get; set; }
    
        [ForeignKey("UserId")]
        public virtual tQQAspNetUser tQQAspNetUser { get; set; }

        /// <summary>
        /// Binds this navigation to DatabaseId.
        /// </summary>
        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }
    }
}
