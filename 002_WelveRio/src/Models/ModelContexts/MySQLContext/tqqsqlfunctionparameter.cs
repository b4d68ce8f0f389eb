/*
 * Maps a row of tqqsqlfunctionparameter, which describes one parameter of the tqqsqlfunction named
 * by FunctionId, with its type, required flag, default value, description and validation rule.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    [Table("tqqsqlfunctionparameter")]
    public class tqqsqlfunctionparameter
    {
        [Key]
        public int ParameterId { get; set; }

        public int FunctionId { get; set; }

        public string ParameterName { get; set; }

        public string ParameterType { get; set; }

        public string DataType { get; set; }

        public bool IsRequired { get; set; }

        public string DefaultValue { get; set; }

        /// <summary>
        /// The parent's collection is a HashSet, which keeps no order, so ParameterOrder is the
        /// only field here that ranks a function's parameters.
        /// </summary>
        public int ParameterOrder { get; set; }

        public string Description { get; set; }

        public string ValidationRule { get; set; }

        [ForeignKey("FunctionId")]
        public virtual tqqsqlfunction tqqsqlfunction { get; set; }
    }
}
