/*
 * Entity for the tqqcontrol table, a settings row. It holds the source server, database and
 * schema, a folder for saved SQL objects, two integer query limits, and creation and change
 * stamps; IsDefault flags a row as the default.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqcontrol")]
    public class tqqcontrol
    {
        [Key]
        public int ControlId { get; set; }
        public bool IsDefault { get; set; }
        public string SourceServerName { get; set; }
        public string SourceSchema { get; set; }
        public string SourceDatabase { get; set; }
        public string SavedSQLObjectsFolderPath { get; set; }
        public int LargeQueryResultThreshhold { get; set; }
        public int ParameterListTypeLimit { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateLastChanged { get; set; }
        /// <summary>
        /// ExpireTime and LimitRowExcelPerSheet are nullable, so a row may leave them unset, unlike
        /// the two int limits above, which default to zero on a new instance.
        /// </summary>
        public int? ExpireTime { get; set; }
        public string CreatedBy { get; set; }
        public string ChangedBy { get; set; }
        public string InstalledBuildLevel { get; set; }
        public int? LimitRowExcelPerSheet { get; set; }
    }
}
