/*
 * Maps one row of dbo.tQQSQLDataType: a data type name with a category and an ExcelOK flag. The
 * constructor starts tQQConditionDataTypes as an empty set, so a new instance can have entries
 * added before it is ever loaded.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    [Table("tQQSQLDataType", Schema = "dbo")]
    public class tQQSQLDataType
    {
        public tQQSQLDataType()
        {
            tQQConditionDataTypes = new HashSet<tQQConditionDataType>();
        }

        public string DataType { get; set; }

        public string Category { get; set; }

        public bool ExcelOK { get; set; }

        [Key]
        public int DataTypeId { get; set; }

        public virtual ICollection<tQQConditionDataType> tQQConditionDataTypes { get; set; }
    }
}
