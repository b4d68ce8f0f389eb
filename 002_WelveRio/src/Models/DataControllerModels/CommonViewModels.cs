/*
 * Result shapes for exporting views and queries and for database-to-database cloning, where each
 * cloned view or query is reported as a source/target pair with an int status.
 */
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class CommonViewModels
    {

    }

    public class ExportViewsAndQueriesViewModel
    {
        public bool IsSucess { get; set; }

        public string ExportBase64 { get; set; }

        /// <summary>
        /// With internal setters, only code in this assembly can fill FileData, FileType and
        /// FileName, yet their public getters still let a serializer write them out.
        /// </summary>
        public object FileData { get; internal set; }

        public string FileType { get; internal set; }

        public string FileName { get; internal set; }

    }

    public class CloneDataFromRDBMSToRDBMSViewMode
    {
        public bool IsSucess { get; set; }

        public string Log { get; set; }

        public List<CloneResultItem> Views { get; set; }

        public List<CloneResultItem> Queries { get; set; }
    }

    public class CloneResultItem
    {
        public string Source { get; set; }

        public string Target { get; set; }

        public int Status { get; set; }
    }

}
