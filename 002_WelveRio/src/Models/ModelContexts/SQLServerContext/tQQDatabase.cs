/*
 * Maps one target database entry (server instance, database name, schema, active flag) and the
 * collections of users, login history, tables, user links, type queries and audit logs that point
 * to it. The constructor fills every collection with an empty set so a new entry can take child
 * rows at once.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQDatabase", Schema = "dbo")]
    public class tQQDatabase
    {
        public tQQDatabase()
        {
            this.tQQAspNetUsers = new HashSet<tQQAspNetUser>();
            this.tQQLoginHistories = new HashSet<tQQLoginHistory>();
            this.tQQTables = new HashSet<tQQTable>();
            this.tQQUserDatabases = new HashSet<tQQUserDatabase>();
            this.tQQTypeQueries = new HashSet<tQQTypeQuery>();
            this.tQQTypeQueryByDatabases = new HashSet<tQQTypeQueryByDatabase>();
            this.tQQAuditLogs = new HashSet<tQQAuditLog>();
        }

        /// <summary>
        /// A single int key, made a database identity by EF convention.
        /// </summary>
        [Key]
        public int DatabaseId { get; set; }
        public string ServerInstance { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        /// <summary>
        /// A plain bool, so a new instance starts inactive until it is set.
        /// </summary>
        public bool IsActive { get; set; }
    
        /// <summary>
        /// The inverse of tQQAspNetUser.tQQDatabase, matched through the user's nullable
        /// DatabaseId.
        /// </summary>
        public virtual ICollection<tQQAspNetUser> tQQAspNetUsers { get; set; }
        /// <summary>
        /// Filled from tQQLoginHistory rows through their DatabaseId foreign key.
        /// </summary>
        public virtual ICollection<tQQLoginHistory> tQQLoginHistories { get; set; }
        public virtual ICollection<tQQTable> tQQTables { get; set; }
        /// <summary>
        /// A separate link collection from tQQAspNetUsers; a user may appear in either one.
        /// </summary>
        public virtual ICollection<tQQUserDatabase> tQQUserDatabases { get; set; }
        public virtual ICollection<tQQTypeQuery> tQQTypeQueries { get; set; }
        public virtual ICollection<tQQTypeQueryByDatabase> tQQTypeQueryByDatabases { get; set; }
        public virtual ICollection<tQQAuditLog> tQQAuditLogs { get; set; }
    }
}
