/*
 * Maps one control row of application settings: the source server, schema and database, a folder
 * path, numeric limits, audit fields, an expiry value, the installed build level and a per-sheet
 * row limit.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQControl", Schema = "dbo")]
    public class tQQControl
    {
        [Key]
        public int ControlId { get; set; }

        /// <summary>
        /// A row can be flagged as the default among control rows.
        /// </summary>
        public bool IsDefault { get; set; }
        public string SourceServerName { get; set; }
        public string SourceSchema { get; set; }
        public string SourceDatabase { get; set; }
        public string SavedSQLObjectsFolderPath { get; set; }
        public int LargeQueryResultThreshhold { get; set; }
        public int ParameterListTypeLimit { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateLastChanged { get; set; }
        public string CreatedBy { get; set; }
        public string ChangedBy { get; set; }
        /// <summary>
        /// Nullable, so these two values may be absent; callers must handle null.
        /// </summary>
        public Nullable<int> ExpireTime { get; set; }
        public string InstalledBuildLevel { get; set; }
        public Nullable<int> LimitRowExcelPerSheet { get; set; }
    }
}
