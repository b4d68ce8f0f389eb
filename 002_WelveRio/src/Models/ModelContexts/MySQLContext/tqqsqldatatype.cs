/*
 * Entity Framework mapping for tqqsqldatatype rows, keyed by DataTypeId, with a collection of
 * related tqqconditiondatatype rows.
 */
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqldatatype")]
    public class tqqsqldatatype
    {
        /// <summary>
        /// Starting with an empty set means a new entity's collection is never null, so items can
        /// be added before saving.
        /// </summary>
        public tqqsqldatatype()
        {
            this.tqqconditiondatatypes = new HashSet<tqqconditiondatatype>();
        }

        public string DataType { get; set; }
        public string Category { get; set; }
        public bool ExcelOK { get; set; }
        [Key]
        public int DataTypeId { get; set; }
        public virtual ICollection<tqqconditiondatatype> tqqconditiondatatypes { get; set; }
    }
}
