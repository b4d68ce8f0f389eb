/*
 * Maps a list of data type names that serve as their own keys.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQNonExcelDataType", Schema = "dbo")]
    public class tQQNonExcelDataType
    {
        /// <summary>
        /// The string key makes each name unique.
        /// </summary>
        [Key]
        public string NonExportableDataType { get; set; }
    }
}
