/*
 * Entity Framework entity for the tqqconditiondatatype table: each row pairs one condition type
 * with one SQL data type through the foreign keys ConditionTypeId and DataTypeId, and has its own
 * key ConditionDataTypeId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqconditiondatatype")]
    public class tqqconditiondatatype
    {
        [Key]
        public int ConditionDataTypeId { get; set; }
        public int DataTypeId { get; set; }
        public int ConditionTypeId { get; set; }

        [ForeignKey("ConditionTypeId")]
        public virtual tqqconditiontype tqqconditiontype { get; set; }

        [ForeignKey("DataTypeId")]
        public virtual tqqsqldatatype tqqsqldatatype { get; set; }
    }
}
