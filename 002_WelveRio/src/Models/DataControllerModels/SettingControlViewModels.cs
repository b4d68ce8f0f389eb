/*
 * Response shapes for the setting-control endpoints: a single setting with its fields and stored
 * credentials, a paged list wrapper holding those items with total count, page size and current
 * page, and the id returned after a create. ServerType is the only computed member and does not
 * come from the row.
 */
using WelveRio.Helpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Collections.Generic;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.DataControllerModels
{
    public class SettingControlViewModels
    {

    }

    public class GetSettingControlViewModel
    {
        public Int32 ControlId                { get; set; } 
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
        public string  SQLServerUser { get; set; }
        public string  SQLServerPassword { get; set; }

        /// <summary>
        /// Reads the process-wide ConnectionSQLModel.DBSystem when the object is serialized, so
        /// every item in a response shows the same engine name whatever its row holds; it has no
        /// setter, so input cannot change it.
        /// </summary>
        public String ServerType
        {
            get
            {
                return ConnectionSQLModel.DBSystem.ToString();
            }
        }
    }

    public class GetSettingControlsViewModel
    {
        public int TotalItems   { get; set; }
        public int ItemPerPage  { get; set; }
        public int CurrentPage  { get; set; }
        public List<GetSettingControlViewModel> Data { get; set; }
    }  
    
    public class CreateSettingControlViewModel
    {
        public int Id { get; set; }
    }
}
