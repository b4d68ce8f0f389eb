/*
 * Request for starting a background job against one object in a database, and the job's status
 * view with its name/value parameters; both hold data only.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class CreateBackgroundJobBindingModel
    {
        /// <summary>
        /// DatabaseId and ObjectId are ints, so they bind as 0 when the request omits them.
        /// </summary>
        public int DatabaseId { get; set; }
        public string JobType { get; set; }     // "EXPORT", "PRINT"
        public int ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string CommandName { get; set; }
        public string FileType { get; set; }     // CSV, Excel, PDF, etc.
        public List<PELRIMEXParameter> PELRIMEXParameters { get; set; }
    }

    public class BackgroundJobViewModel
    {
        /// <summary>
        /// A long id, so copying it into an int needs an explicit cast.
        /// </summary>
        public long BackgroundJobId { get; set; }
        public string JobType { get; set; }
        public string ObjectName { get; set; }
        public string Status { get; set; }         // PROCESSING, COMPLETED, ERROR
        public string FileType { get; set; }       // PDF, CSV, Excel, etc.
        public string FileName { get; set; }
        public string FileContentType { get; set; }
        public string ErrorMessage { get; set; }
        public int? TotalItems { get; set; }       // Item count after processing
        public string ProgressMessage { get; set; }// "Fetching data...", "Generating PDF..."
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Nullable, so a job without a completion time carries null. CreatedDate is not nullable
        /// and reads DateTime.MinValue if it is never set.
        /// </summary>
        public DateTime? CompletedDate { get; set; }
        public List<BackgroundJobParamViewModel> Parameters { get; set; }
    }

    public class BackgroundJobParamViewModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
