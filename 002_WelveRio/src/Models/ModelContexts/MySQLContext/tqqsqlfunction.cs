/*
 * Maps a row of tqqsqlfunction, a function definition with a name, wrapper template, scalar flag,
 * database types, role requirement and audit fields, plus eight child collections. The constructor
 * fills every collection with an empty HashSet, so callers can add related rows to a new entity
 * without null checks. Related classes such as tqqsqlfunctionparameter, tqqsqlfunctionsyntax,
 * tqqsqlfunctionrelation and tqqsqlfunctioncattag point back here through their FunctionId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.MySQLContext
{
    using System;
    using System.Collections.Generic;
    
    [Table("tqqsqlfunction")]
    public class tqqsqlfunction
    {
        /// <summary>
        /// Each navigation collection starts as an empty HashSet. If one were left null, adding to
        /// it on a newly created function would throw a NullReferenceException until Entity
        /// Framework loaded it.
        /// </summary>
        public tqqsqlfunction()
        {
            this.tqqsqlfunctionrelations = new HashSet<tqqsqlfunctionrelation>();
            this.tqqsqlfunctionparameters = new HashSet<tqqsqlfunctionparameter>();
            this.tqqsqlfunctionsyntaxs = new HashSet<tqqsqlfunctionsyntax>();
            this.tqqsqlviewcolumns = new HashSet<tqqsqlviewcolumn>();
            this.tqqsqlcreatorcolumns = new HashSet<tqqsqlcreatorcolumn>();
            this.tqqsqlviewconditions = new HashSet<tqqsqlviewcondition>();
            this.tqqsqlcreatorstaticwheres = new HashSet<tqqsqlcreatorstaticwhere>();
            this.tqqsqlfunctioncattags = new HashSet<tqqsqlfunctioncattag>();
        }
    
        /// <summary>
        /// There is no DatabaseGenerated attribute here, and by Entity Framework convention a
        /// single int key is treated as database-generated.
        /// </summary>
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

        public System.DateTime CreatedDate { get; set; }

        public string CreatedBy { get; set; }

        public Nullable<System.DateTime> ModifiedDate { get; set; }

        public string ModifiedBy { get; set; }
    
        /// <summary>
        /// The collection is virtual so Entity Framework can lazy-load the related rows when
        /// proxies are enabled.
        /// </summary>
        public virtual ICollection<tqqsqlfunctionrelation> tqqsqlfunctionrelations { get; set; }
        public virtual ICollection<tqqsqlfunctionparameter> tqqsqlfunctionparameters { get; set; }
        public virtual ICollection<tqqsqlfunctionsyntax> tqqsqlfunctionsyntaxs { get; set; }
        public virtual ICollection<tqqsqlviewcolumn> tqqsqlviewcolumns { get; set; }
        public virtual ICollection<tqqsqlcreatorcolumn> tqqsqlcreatorcolumns { get; set; }
        public virtual ICollection<tqqsqlviewcondition> tqqsqlviewconditions { get; set; }
        public virtual ICollection<tqqsqlcreatorstaticwhere> tqqsqlcreatorstaticwheres { get; set; }
        public virtual ICollection<tqqsqlfunctioncattag> tqqsqlfunctioncattags { get; set; }
    }
}
