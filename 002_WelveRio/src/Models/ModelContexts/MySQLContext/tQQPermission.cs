/*
 * Entity for the tqqpermission table, a plain list of permission names keyed by the integer
 * PermissionId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqpermission")]
    public class tqqpermission
    {
        [Key]
        public int PermissionId { get; set; }
        public string Permission { get; set; }
    }
}
