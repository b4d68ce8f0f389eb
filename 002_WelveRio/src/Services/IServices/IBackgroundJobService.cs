/*
 * Calls that act on a user's jobs take that user's userId, and GetUserJobs also filters by
 * database id. ProcessNextJob and CleanupExpiredJobs take no user and serve the scheduler side.
 * GetJobFile returns the exported file as bytes.
 */
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelveRio.Services.IServices
{
    /// <summary>
    /// Queue of background export jobs (tQQBackgroundJob), worked by the scheduler.
    /// </summary>
    public interface IBackgroundJobService
    {
        BackgroundJobViewModel CreateJob(CreateBackgroundJobBindingModel model, string userId);
        BackgroundJobViewModel GetJob(long jobId, string userId);
        List<BackgroundJobViewModel> GetUserJobs(string userId, int databaseId);
        bool CancelJob(long jobId, string userId);
        bool DismissJob(long jobId, string userId);
        int ClearFinishedJobs(string userId);
        byte[] GetJobFile(long jobId, string userId);
        Task ProcessNextJob();
        Task CleanupExpiredJobs();
    }
}
