/*
 * Maps one link row that pairs a SQL data type with a condition type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQConditionDataType", Schema = "dbo")]
    public class tQQConditionDataType
    {
        [Key]
        public int ConditionDataTypeId { get; set; }

        /// <summary>
        /// DataTypeId and ConditionTypeId are the foreign keys for the two navigations below, so
        /// both must name existing rows.
        /// </summary>
        public int DataTypeId { get; set; }

        public int ConditionTypeId { get; set; }

        [ForeignKey("ConditionTypeId")]
        public virtual tQQConditionType tQQConditionType { get; set; }

        [ForeignKey("DataTypeId")]
        public virtual tQQSQLDataType tQQSQLDataType { get; set; }
    }
}
