/*
 * Maps a condition type with its description and label, plus the data type links and view
 * conditions that use it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQConditionType", Schema = "dbo")]
    public class tQQConditionType
    {
        /// <summary>
        /// The sets start empty so new condition types can take child rows without null checks.
        /// </summary>
        public tQQConditionType()
        {
            this.tQQConditionDataTypes = new HashSet<tQQConditionDataType>();
            this.tQQSQLViewConditions = new HashSet<tQQSQLViewCondition>();
        }

        [Key]
        public int ConditionTypeId { get; set; }
        public string ConditionTypeDesc { get; set; }
        public string Label { get; set; }

        public virtual ICollection<tQQConditionDataType> tQQConditionDataTypes { get; set; }
        /// <summary>
        /// Filled from tQQSQLViewCondition rows that refer to this condition type.
        /// </summary>
        public virtual ICollection<tQQSQLViewCondition> tQQSQLViewConditions { get; set; }
    }
}
