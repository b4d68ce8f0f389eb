/*
 * Models a catalog of SQL functions for the public schema. Each tQQSQLFunction row owns
 * per-database syntax rows, ordered parameters and relation rows that attach it to views or execs.
 * Categories are assigned many-to-many through tQQSQLFunctionCatTag join rows. Every child class
 * carries a FunctionId that [ForeignKey] binds to its tQQSQLFunction navigation, so a child row
 * can't be saved without an existing function. Constructors start each collection as an empty
 * HashSet, so a newly built entity can take children without null checks.
 */
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.PostgreSQLContext
{
    [Table("tQQSQLFunction", Schema = "public")]
    public class tQQSQLFunction
    {
        /// <summary>
        /// Empty sets let code call Add on a new function before it is saved. Children added this
        /// way are linked by the navigation, and their FunctionId is filled from it.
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
        public DateTime? ModifiedDate { get; set; }
        public string ModifiedBy { get; set; }

        /// <summary>
        /// These three collections are the inverse sides of the FunctionId foreign keys in
        /// tQQSQLFunctionRelation, tQQSQLFunctionParameter and tQQSQLFunctionSyntax.
        /// </summary>
        public virtual ICollection<tQQSQLFunctionRelation> tQQSQLFunctionRelations { get; set; }
        public virtual ICollection<tQQSQLFunctionParameter> tQQSQLFunctionParameters { get; set; }
        public virtual ICollection<tQQSQLFunctionSyntax> tQQSQLFunctionSyntaxs { get; set; }

        public virtual ICollection<tQQSQLViewColumn> tQQSQLViewColumns { get; set; }
        public virtual ICollection<tQQSQLCreatorColumn> tQQSQLCreatorColumns { get; set; }
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
        public virtual ICollection<tQQSQLCreatorStaticWhere> tQQSQLCreatorStaticWheres { get; set; }
        /// <summary>
        /// A function reaches its categories only through these join rows, as in
        /// function.tQQSQLFunctionCatTags then tQQSQLFunctionCategory.
        /// </summary>
        public virtual ICollection<tQQSQLFunctionCatTag> tQQSQLFunctionCatTags { get; set; }


    }
    /// <summary>
    /// Category names for functions, linked to functions only through tQQSQLFunctionCatTag rows.
    /// </summary>
    [Table("tQQSQLFunctionCategory", Schema = "public")]
    public class tQQSQLFunctionCategory
    {
        public tQQSQLFunctionCategory()
        {
            tQQSQLFunctionCatTags = new HashSet<tQQSQLFunctionCatTag>();
        }
        [Key]
        public int FunctionCategoryId { get; set; }
        public string FunctionCategory { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string ModifiedBy { get; set; }

        public virtual ICollection<tQQSQLFunctionCatTag> tQQSQLFunctionCatTags { get; set; }
    }
    /// <summary>
    /// Join row for the many-to-many link. Its key is its own Id, not the FunctionId and
    /// FunctionCategoryId pair.
    /// </summary>
    [Table("tQQSQLFunctionCatTag", Schema = "public")]
    public class tQQSQLFunctionCatTag
    {
        [Key]
        public int Id { get; set; }
        public int FunctionId { get; set; }
        public int FunctionCategoryId { get; set; }

        /// <summary>
        /// Both foreign keys are non-nullable ints, so every tag row must point at an existing
        /// function and an existing category.
        /// </summary>
        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
        [ForeignKey("FunctionCategoryId")]
        public virtual tQQSQLFunctionCategory tQQSQLFunctionCategory { get; set; }

    }
    /// <summary>
    /// One input of a function. ParameterOrder is a plain int that callers can sort on to get
    /// argument order.
    /// </summary>
    [Table("tQQSQLFunctionParameter", Schema = "public")]
    public class tQQSQLFunctionParameter
    {
        [Key]
        public int ParameterId { get; set; }
        public int FunctionId { get; set; }
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public string DataType { get; set; }
        public bool IsRequired { get; set; }
        public string DefaultValue { get; set; }
        public int ParameterOrder { get; set; }
        public string Description { get; set; }
        public string ValidationRule { get; set; }


        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
    /// <summary>
    /// Attaches a function to one target. Only FunctionId is required; the nullable ids let a row
    /// set just the target it applies to.
    /// </summary>
    [Table("tQQSQLFunctionRelation", Schema = "public")]
    public class tQQSQLFunctionRelation
    {
        [Key]
        public int RelationId { get; set; }
        public int FunctionId { get; set; }
        /// <summary>
        /// Only SQLViewId and SQLExecId have navigations here. The other nullable ids are stored
        /// values with no relationship declared in this class.
        /// </summary>
        public int? SQLViewId { get; set; }
        public int? SQLExecId { get; set; }
        public int? SQLViewConditionId { get; set; }
        public int? SQLQueryConditionId { get; set; }
        public int? SQLViewColumnId { get; set; }
        public int? QueryColumnId { get; set; }
        public string RelationType { get; set; }
        public string ArgsJson { get; set; }
        /// <summary>
        /// OrderIndex is stored per row, so several relations on the same function can be put in
        /// order by sorting on it.
        /// </summary>
        public int OrderIndex { get; set; }
        public string Notes { get; set; }
        public string ApplyFunctionTo { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
        [ForeignKey("SQLViewId")]
        public virtual tQQSQLView tQQSQLView { get; set; }
        [ForeignKey("SQLExecId")]
        public virtual tQQSQLExec tQQSQLExec { get; set; }
    }
    /// <summary>
    /// Per-database form of a function, selected by matching DatabaseType.
    /// </summary>
    [Table("tQQSQLFunctionSyntax", Schema = "public")]
    public class tQQSQLFunctionSyntax
    {
        [Key]
        public int SyntaxId { get; set; }
        public int FunctionId { get; set; }
        public string DatabaseType { get; set; }
        public string SyntaxTemplate { get; set; }
        public string FunctionContent { get; set; }


        [ForeignKey("FunctionId")]
        public virtual tQQSQLFunction tQQSQLFunction { get; set; }
    }
}
