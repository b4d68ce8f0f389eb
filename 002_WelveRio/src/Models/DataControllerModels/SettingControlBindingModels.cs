/*
 * Request shapes for the setting-control endpoints: an empty placeholder class, an empty create
 * model, and an update model carrying the same fields the read view model returns. Only the two
 * credential properties are validated, so when other fields are missing from the request body,
 * model binding leaves value types at their defaults, for example ControlId 0 and IsDefault false.
 */
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.ComponentModel.DataAnnotations;

namespace WelveRio.Models.DataControllerModels
{
    public class SettingControlBindingModels
    {
    }

    public class CreateSettingControlBindingModel
    {
    }

    public class UpdateSettingControlBindingModel        
    {
        public Int32   ControlId                { get; set; } 
        public Boolean IsDefault                { get; set; } 
        public String  SourceServerName         { get; set; } 
        public String  SourceSchema             { get; set; } 
        public String  SourceDatabase           { get; set; } 
        public string  SavedSQLObjectsFolderPath { get; set; }
        public Int32   LargeQueryResultThreshhold { get; set; }
        public Int32   ParameterListTypeLimit   { get; set; }
        public DateTime   DateCreated           { get; set; } 
        public DateTime   DateLastChanged       { get; set; } 
        public int?    ExpireTime               { get; set; } 

        public String  CreatedBy                { get; set; } 

        public String  ChangedBy                { get; set; } 
        public String  InstalledBuildLevel      { get; set; } 
        public int?    LimitRowExcelPerSheet    { get; set; }

        /// <summary>
        /// With AllowEmptyStrings false, null, empty and whitespace-only values all fail
        /// validation, and the controller answers with a 400.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string SQLServerUser { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string SQLServerPassword { get; set; }
    }
}
