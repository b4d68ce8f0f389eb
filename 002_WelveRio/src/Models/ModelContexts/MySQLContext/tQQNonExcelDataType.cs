/*
 * Entity for the tqqnonexceldatatype table, whose single string column is also its key, so each
 * name appears once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqnonexceldatatype")]
    public class tqqnonexceldatatype
    {
        [Key]
        public string NonExportableDataType { get; set; }
    }
}
