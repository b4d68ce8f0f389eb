/*
 * Entity for one row of dbo.tQQSQLFunction, keyed by FunctionId, describing a named SQL function
 * with flags, text settings and audit fields. Other entities hang off it through eight navigation
 * collections. Categories attach through tQQSQLFunctionCatTag join rows rather than directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLFunction", Schema = "dbo")]
    public class tQQSQLFunction
    {
        /// <summary>
        /// Starts every collection as an empty HashSet so code can add related rows to a newly
        /// built function without a null check; Entity Framework fills them when loading.
        /// </summary>
        public tQQSQLFunction()
        {
            tQQSQLFunctionRelations = new HashSet<tQQSQLFunctionRelation>();
            tQQSQLFunctionParameters = new HashSet<tQQSQLFunctionParameter>();
            tQQSQLFunctionSyntaxs = new HashSet<tQQSQLFunctionSyntax>();
            tQQSQLViewColumns = new HashSet<tQQSQLViewColumn>();
            tQQSQLCreatorColumns = new HashSet<tQQSQLCreatorColumn>();
            tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
            tQQSQLCreatorStaticWheres = new HashSet<tQQSQLCreatorStaticWhere>();
            tQQSQLFunctionCatTags = new HashSet<tQQSQLFunctionCatTag>();
        }

        [Key]
        public int FunctionId { get; set; }
        public string FunctionName { get; set; }
        public string WrapperTemplate { get; set; }
        public bool IsScalar { get; set; }
        public string Description { get; set; }
        public string DatabaseTypes { get; set; }
        public bool IsActive { get; set; }
        public string RequiresRole { get; set; }
        public string SQLCatalog { get; set; }
        public string SQLSchema { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// ModifiedDate is nullable, unlike CreatedDate, so a row that has never been changed can
        /// carry no modification time.
        /// </summary>
        public DateTime? ModifiedDate { get; set; }
        public string ModifiedBy { get; set; }

        /// <summary>
        /// All eight collections are virtual so Entity Framework can load them lazily through
        /// proxies.
        /// </summary>
        public virtual ICollection<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }
        public virtual ICollection<tQQSQLFunctionParameter> tQQSQLFunctionParameters { get; set; }
        public virtual ICollection<tQQSQLFunctionSyntax> tQQSQLFunctionSyntaxs { get; set; }
        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }
        public virtual ICollection<tQQSQLCreatorColumn> tQQSQLCreatorColumns { get; set; }
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
        public virtual ICollection<tQQSQLCreatorStaticWhere> tQQSQLCreatorStaticWheres { get; set; }
        public virtual ICollection<tQQSQLFunctionCatTag> tQQSQLFunctionCatTags { get; set; }
    }
}
