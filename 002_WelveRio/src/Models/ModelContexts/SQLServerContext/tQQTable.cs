/*
 * Maps one row of dbo.tQQTable, a table name within a tQQDatabase that view tables and catalogued
 * columns refer to by TableId. The constructor starts both collections empty, so children can be
 * added before the first save.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQTable", Schema = "dbo")]
    public class tQQTable
    {
        public tQQTable()
        {
            tQQSQLViewTables = new HashSet<tQQSQLViewTable>();
            tQQTableColumns = new HashSet<tQQTableColumn>();
        }

        [Key]
        public int TableId { get; set; }

        public string TableName { get; set; }

        /// <summary>
        /// DatabaseId is non-nullable, so the database link is required.
        /// </summary>
        public int DatabaseId { get; set; }

        [ForeignKey("DatabaseId")]
        public virtual tQQDatabase tQQDatabase { get; set; }

        public virtual ICollection<tQQSQLViewTable> tQQSQLViewTables { get; set; }

        public virtual ICollection<tQQTableColumn> tQQTableColumns { get; set; }
    }
}
