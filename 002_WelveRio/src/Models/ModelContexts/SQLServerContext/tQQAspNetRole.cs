/*
 * Maps a role row in dbo.tQQAspNetRoles, linked to its user-role rows and to at most one role
 * template.
 */
namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Spatial;
    
    [Table("tQQAspNetRoles", Schema = "dbo")]
    public class tQQAspNetRole
    {
        /// <summary>
        /// Starting with an empty set lets callers add user-role rows to a new role without a null
        /// check.
        /// </summary>
        public tQQAspNetRole()
        {
            this.tQQAspNetUserRoles = new HashSet<tQQAspNetUserRole>();
        }
    
        [Key]
        public string Id { get; set; }
        public string Name { get; set; }
    
        public virtual ICollection<tQQAspNetUserRole> tQQAspNetUserRoles { get; set; }
        /// <summary>
        /// Pairs with tQQAspNetUserRoleTemplate, whose key RoleID is also its foreign key to this
        /// role.
        /// </summary>
        public virtual tQQAspNetUserRoleTemplate tQQAspNetUserRoleTemplate { get; set; }
    }
}
