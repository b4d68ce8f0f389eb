/*
 * Entity for the tqqdatabase table, one row per server instance, database and schema, with an
 * IsActive flag. Users, login history, tables, user links, type queries and audit logs refer to it
 * and are reached through its collections.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqdatabase")]
    public class tqqdatabase
    {
        /// <summary>
        /// Each collection set here starts as an empty set, so a new database instance can take
        /// child rows at once, before it is saved.
        /// </summary>
        public tqqdatabase()
        {
            tqqaspnetusers = new HashSet<tqqaspnetuser>();
            tqqloginhistories = new HashSet<tqqloginhistory>();
            tqqtables = new HashSet<tqqtable>();
            tqquserdatabases = new HashSet<tqquserdatabase>();
            tqqtypequeries = new HashSet<tqqtypequery>();

            tqqauditlogs = new HashSet<tqqauditlog>();
        }

        [Key]
        public int DatabaseId { get; set; }
        public string ServerInstance { get; set; }
        public string Database { get; set; }
        public string Schema { get; set; }
        /// <summary>
        /// IsActive is a plain bool, so a database created in code starts inactive until the flag
        /// is set.
        /// </summary>
        public bool IsActive { get; set; }

        public virtual ICollection<tqqaspnetuser> tqqaspnetusers { get; set; }
        public virtual ICollection<tqqloginhistory> tqqloginhistories { get; set; }
        public virtual ICollection<tqqtable> tqqtables { get; set; }
        public virtual ICollection<tqquserdatabase> tqquserdatabases { get; set; }
        public virtual ICollection<tqqtypequery> tqqtypequeries { get; set; }
        public virtual ICollection<tqqtypequerybydatabase> tqqtypequerybydatabases { get; set; }

        public virtual ICollection<tqqauditlog> tqqauditlogs { get; set; }
    }
}
