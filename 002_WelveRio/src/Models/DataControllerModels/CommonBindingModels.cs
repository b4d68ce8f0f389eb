/*
 * Request bodies for syncing objects by name, exporting chosen views and queries from one
 * database, and cloning between two databases by id; they hold data only and share no state.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class CommonBindingModels
    {

    }

    public class SyncSFObjectBindingModel
    {
        public List<string> ObjectNames { get; set; } // can be null, meaning syncing all;
    }

    public class ExportViewsAndQueriesBindingModel
    {
        public List<int> QueryIds { get; set; }

        public List<int> ViewIds { get; set; }

        public int DatabaseId { get; set; }
    }

    public class CloneDataFromDBToDBBindingModel
    {
        /// <summary>
        /// Database ids are ints, so an id the request leaves out binds as 0 rather than null.
        /// </summary>
        public int SourceDatabaseId { get; set; }

        public int TargetDatabaseId { get; set; }

        public bool Overwrite { get; set; }
    }
}
