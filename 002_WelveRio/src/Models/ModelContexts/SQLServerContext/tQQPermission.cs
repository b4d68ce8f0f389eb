/*
 * Maps one permission name with its int id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQPermission", Schema = "dbo")]
    public class tQQPermission
    {
        /// <summary>
        /// EF makes this single int key a database identity by convention.
        /// </summary>
        [Key]
        public int PermissionId { get; set; }
        public string Permission { get; set; }
    }
}
