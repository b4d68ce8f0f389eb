/*
 * Entity for the tqqloginhistory table, one row per recorded login with the user, the database,
 * the IP address and the login date; UserId and DatabaseId are the foreign keys behind the two
 * navigation properties.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqloginhistory")]
    public class tqqloginhistory
    {
        [Key]
        public int Id { get; set; }
        public string UserId { get; set; }
        public int DatabaseId { get; set; }
        public string IPAddress { get; set; }
        public DateTime LoginDate { get; set; }

        [ForeignKey("UserId")]
        public virtual tqqaspnetuser tqqaspnetuser { get; set; }


        [ForeignKey("DatabaseId")]
        public virtual tqqdatabase tqqdatabase { get; set; }
    }
}
