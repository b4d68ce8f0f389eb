/*
 * Keeps a queue of export jobs as rows in a job table and runs them in the background, against
 * whichever of three database engines ConnectionSQLModel.DBSystem selects, with each public method
 * dispatching to an engine-specific copy of the same logic. CreateJob stores a Queued row holding
 * a JSON snapshot of the request. ProcessNextJob claims the oldest Queued row under a static lock
 * and marks it Running, then, outside the lock, runs the export through a repository, writes the
 * Base64 result to a temp file, and records Completed or Failed through a callback that leaves
 * Cancelled rows untouched. Users read, cancel, download, dismiss and clear rows matched on both
 * job id and user id, while CleanupExpiredJobs deletes rows and files past their 24-hour expiry. A
 * static counter caps how many ProcessNextJob calls run at once across all instances.
 */
namespace WelveRio.Services
{
    using Models.DataControllerModels;
    using Models.IRepository;
    using Models.ModelContexts.MySQLContext;
    using Models.ModelContexts.PostgreSQLContext;
    using Models.ModelContexts.SQLServerContext;
    using Helpers;
    using static Helpers.Constants;
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The counter and the claim lock are static, so the concurrency cap and the claim
    /// serialisation apply across every instance in the process, not per instance.
    /// </summary>
    public class BackgroundJobService : IServices.IBackgroundJobService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(BackgroundJobService));
        /// <summary>
        /// Number of ProcessNextJob calls currently past the limit check; changed only through
        /// Interlocked so concurrent increments and decrements are not lost.
        /// </summary>
        private static int _activeJobCount = 0;
        /// <summary>
        /// Shared by the claim step of all three engine paths, so at most one thread in the process
        /// is selecting and flipping a Queued row to Running at a time.
        /// </summary>
        private static readonly object _claimLock = new object();

        /// <summary>
        /// Each context field is used only through Create(), which every operation calls for a
        /// fresh context disposed by its using block, so no context is kept between calls.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _sqlServerContext;
        private readonly IMySQLEQQDbContext _mySqlContext;
        private readonly IPostgreSQLEQQDbContext _postgreSqlContext;
        /// <summary>
        /// Resolves the view and query repositories at run time inside ExecuteJobAsync, picked by
        /// the job's stored JobType.
        /// </summary>
        private readonly IRepositoryResolveFactory _repoFactory;

        public BackgroundJobService(
            ISQLServerPELRIMEXDbContext sqlServerContext,
            IMySQLEQQDbContext mySqlContext,
            IPostgreSQLEQQDbContext postgreSqlContext,
            IRepositoryResolveFactory repoFactory)
        {
            _sqlServerContext = sqlServerContext;
            _mySqlContext = mySqlContext;
            _postgreSqlContext = postgreSqlContext;
            _repoFactory = repoFactory;
        }

        /// <summary>
        /// Like the other public dispatchers, reads DBSystem on every call and throws
        /// NotSupportedException for any engine outside the three handled.
        /// </summary>
        public BackgroundJobViewModel CreateJob(CreateBackgroundJobBindingModel model, string userId)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return CreateJobMSSQL(model, userId);
                case DBSystemName.MySQL:
                    return CreateJobMySQL(model, userId);
                case DBSystemName.PostgreSQL:
                    return CreateJobPostgreSQL(model, userId);
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Throws the same "Job not found." for a missing id and for a job owned by another user,
        /// so callers cannot tell the two apart.
        /// </summary>
        public BackgroundJobViewModel GetJob(long jobId, string userId)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return GetJobMSSQL(jobId, userId);
                case DBSystemName.MySQL:
                    return GetJobMySQL(jobId, userId);
                case DBSystemName.PostgreSQL:
                    return GetJobPostgreSQL(jobId, userId);
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Returns only jobs for one user and one database created in the last 24 hours, newest
        /// first.
        /// </summary>
        public List<BackgroundJobViewModel> GetUserJobs(string userId, int databaseId)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return GetUserJobsMSSQL(userId, databaseId);
                case DBSystemName.MySQL:
                    return GetUserJobsMySQL(userId, databaseId);
                case DBSystemName.PostgreSQL:
                    return GetUserJobsPostgreSQL(userId, databaseId);
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Returns false when the job is missing, belongs to another user, or has already reached a
        /// terminal status.
        /// </summary>
        public bool CancelJob(long jobId, string userId)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return CancelJobMSSQL(jobId, userId);
                case DBSystemName.MySQL:
                    return CancelJobMySQL(jobId, userId);
                case DBSystemName.PostgreSQL:
                    return CancelJobPostgreSQL(jobId, userId);
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Only rows in a terminal status can be removed, so a Queued or Running job has to be
        /// cancelled first; anything else returns false.
        /// </summary>
        public bool DismissJob(long jobId, string userId)
        {
            // Must stay in step with the terminal statuses written by CancelJob and the worker
            // callbacks; a status missing here can never be dismissed.
            var dismissableStatuses = new[] { "Completed", "Failed", "Cancelled" };

            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    using (var context = _sqlServerContext.Create())
                    {
                        // Matching on both id and user keeps one user from dismissing another
                        // user's job, which reports false exactly like a missing id.
                        var job = context.tQQBackgroundJobs.FirstOrDefault(j => j.BackgroundJobId == jobId && j.UserId == userId);
                        if (job == null || !dismissableStatuses.Contains(job.Status)) return false;
                        context.tQQBackgroundJobs.Remove(job);
                        context.SaveChanges();
                        // The file is deleted only after the row removal is saved, so a failing
                        // save leaves the file in place, while a failing file delete is swallowed
                        // and the method still returns true.
                        CleanupJobFile(job.FilePath);
                        return true;
                    }
                case DBSystemName.MySQL:
                    using (var context = _mySqlContext.Create())
                    {
                        var job = context.tqqbackgroundjobs.FirstOrDefault(j => j.BackgroundJobId == jobId && j.UserId == userId);
                        if (job == null || !dismissableStatuses.Contains(job.Status)) return false;
                        context.tqqbackgroundjobs.Remove(job);
                        context.SaveChanges();
                        CleanupJobFile(job.FilePath);
                        return true;
                    }
                case DBSystemName.PostgreSQL:
                    using (var context = _postgreSqlContext.Create())
                    {
                        var job = context.tQQBackgroundJobs.FirstOrDefault(j => j.BackgroundJobId == jobId && j.UserId == userId);
                        if (job == null || !dismissableStatuses.Contains(job.Status)) return false;
                        context.tQQBackgroundJobs.Remove(job);
                        context.SaveChanges();
                        CleanupJobFile(job.FilePath);
                        return true;
                    }
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Bulk version of DismissJob over every terminal job of one user, across all databases;
        /// returns the number of rows removed.
        /// </summary>
        public int ClearFinishedJobs(string userId)
        {
            var terminalStatuses = new[] { "Completed", "Failed", "Cancelled" };

            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    using (var context = _sqlServerContext.Create())
                    {
                        // The in-memory status array inside Where is sent to the database as an IN
                        // list, so the filter runs server side.
                        var jobs = context.tQQBackgroundJobs
                            .Where(j => j.UserId == userId && terminalStatuses.Contains(j.Status))
                            .ToList();
                        // Files go first, with errors swallowed by CleanupJobFile, then the rows
                        // are removed in one SaveChanges; with no matching jobs it saves nothing
                        // and returns 0.
                        foreach (var job in jobs) CleanupJobFile(job.FilePath);
                        context.tQQBackgroundJobs.RemoveRange(jobs);
                        context.SaveChanges();
                        return jobs.Count;
                    }
                case DBSystemName.MySQL:
                    using (var context = _mySqlContext.Create())
                    {
                        var jobs = context.tqqbackgroundjobs
                            .Where(j => j.UserId == userId && terminalStatuses.Contains(j.Status))
                            .ToList();
                        foreach (var job in jobs) CleanupJobFile(job.FilePath);
                        context.tqqbackgroundjobs.RemoveRange(jobs);
                        context.SaveChanges();
                        return jobs.Count;
                    }
                case DBSystemName.PostgreSQL:
                    using (var context = _postgreSqlContext.Create())
                    {
                        var jobs = context.tQQBackgroundJobs
                            .Where(j => j.UserId == userId && terminalStatuses.Contains(j.Status))
                            .ToList();
                        foreach (var job in jobs) CleanupJobFile(job.FilePath);
                        context.tQQBackgroundJobs.RemoveRange(jobs);
                        context.SaveChanges();
                        return jobs.Count;
                    }
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Best-effort delete: null or empty paths and missing files are skipped, and any IO or
        /// permission exception is discarded so row removal never fails because of the file.
        /// </summary>
        private void CleanupJobFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
            }
            catch { }
        }

        /// <summary>
        /// Returns the whole export as a byte array; it throws when the job is not Completed for
        /// this user or its file is gone.
        /// </summary>
        public byte[] GetJobFile(long jobId, string userId)
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    return GetJobFileMSSQL(jobId, userId);
                case DBSystemName.MySQL:
                    return GetJobFileMySQL(jobId, userId);
                case DBSystemName.PostgreSQL:
                    return GetJobFilePostgreSQL(jobId, userId);
                default:
                    throw new NotSupportedException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }

        /// <summary>
        /// Runs at most one job per call, and returns without claiming anything once the number of
        /// running calls has reached the configured limit.
        /// </summary>
        public async Task ProcessNextJob()
        {
            // A missing setting falls back to 3, and values below 1 are raised to 1, so a setting
            // of 0 or -5 still lets one job run.
            var maxConcurrent = AppSettingsHelper.GetSettingAsInt(AppSettingKey.BackgroundJob_MaxConcurrent, 3) ?? 3;
            if (maxConcurrent < 1) maxConcurrent = 1;
            // With a limit of 3 and two calls active, the count 2 passes and this call proceeds,
            // raising it to 3; a further call then sees 3 and returns immediately without touching
            // the database.
            if (_activeJobCount >= maxConcurrent) return;

            // Incremented before any database work and decremented in finally, so the count drops
            // back even when the claim or the export throws.
            Interlocked.Increment(ref _activeJobCount);
            try
            {
                // Unlike the request-facing dispatchers this switch has no default, so an unknown
                // engine makes the call a no-op rather than an exception.
                switch (ConnectionSQLModel.DBSystem)
                {
                    case DBSystemName.MSSQL:
                        await ProcessNextJobMSSQL();
                        break;
                    case DBSystemName.MySQL:
                        await ProcessNextJobMySQL();
                        break;
                    case DBSystemName.PostgreSQL:
                        await ProcessNextJobPostgreSQL();
                        break;
                }
            }
            finally
            {
                Interlocked.Decrement(ref _activeJobCount);
            }
        }

        /// <summary>
        /// Deletes every job row past its ExpiresDate, whatever its status, along with its file; an
        /// unknown engine leaves everything in place.
        /// </summary>
        public async Task CleanupExpiredJobs()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case DBSystemName.MSSQL:
                    await CleanupExpiredJobsMSSQL();
                    break;
                case DBSystemName.MySQL:
                    await CleanupExpiredJobsMySQL();
                    break;
                case DBSystemName.PostgreSQL:
                    await CleanupExpiredJobsPostgreSQL();
                    break;
            }
        }

        #region MSSQL Implementation

        /// <summary>
        /// Stores a new Queued job and returns its view model; nothing runs until a later
        /// ProcessNextJob claims the row.
        /// </summary>
        private BackgroundJobViewModel CreateJobMSSQL(CreateBackgroundJobBindingModel model, string userId)
        {
            using (var context = _sqlServerContext.Create())
            {
                // ParametersJson is later deserialised by ExecuteJobAsync into
                // ExportTestViewResultBindingModel or ExportQueryResultBindingModel, which
                // JSON.NET matches by property name, so the anonymous object's member names must
                // line up with those classes; the row expires 24 hours after creation.
                var job = new Models.ModelContexts.SQLServerContext.tQQBackgroundJob
                {
                    UserId = userId,
                    DatabaseId = model.DatabaseId,
                    JobType = model.JobType,
                    ObjectId = model.ObjectId,
                    ObjectName = model.ObjectName,
                    Status = "Queued",
                    FileType = model.FileType,
                    ParametersJson = JsonConvert.SerializeObject(new
                    {
                        model.CommandName,
                        model.FileType,
                        model.PELRIMEXParameters,
                        model.DatabaseId,
                        model.ObjectId,
                        model.ObjectName
                    }),
                    CreatedDate = DateTime.UtcNow,
                    ExpiresDate = DateTime.UtcNow.AddHours(24)
                };
                context.tQQBackgroundJobs.Add(job);
                // The id is read only after SaveChanges, so the value the database assigned to the
                // new row is the one returned.
                context.SaveChanges();

                // The create response carries no content type and no ParametersJson, so its
                // Parameters list is null; GetJob and GetUserJobs fill both.
                return MapToViewModel(job.BackgroundJobId, job.JobType, job.ObjectName, job.Status,
                    job.FileType, job.FileName, null, job.ErrorMessage, job.TotalItems, job.ProgressMessage, job.CreatedDate, job.CompletedDate);
            }
        }

        private BackgroundJobViewModel GetJobMSSQL(long jobId, string userId)
        {
            using (var context = _sqlServerContext.Create())
            {
                var job = context.tQQBackgroundJobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId)
                    .FirstOrDefault();
                if (job == null) throw new Exception("Job not found.");

                return MapToViewModel(job.BackgroundJobId, job.JobType, job.ObjectName, job.Status,
                    job.FileType, job.FileName, GetFileContentType(job.FileType), job.ErrorMessage, job.TotalItems, job.ProgressMessage, job.CreatedDate, job.CompletedDate, job.ParametersJson);
            }
        }

        /// <summary>
        /// Filters on the server and then switches to in-memory evaluation with AsEnumerable,
        /// because MapToViewModel and GetFileContentType cannot be translated to SQL.
        /// </summary>
        private List<BackgroundJobViewModel> GetUserJobsMSSQL(string userId, int databaseId)
        {
            using (var context = _sqlServerContext.Create())
            {
                // Computed once into a local so the query compares against a single fixed instant
                // passed as a parameter.
                var cutoff = DateTime.UtcNow.AddHours(-24);
                return context.tQQBackgroundJobs
                    .Where(j => j.UserId == userId && j.DatabaseId == databaseId && j.CreatedDate > cutoff)
                    .OrderByDescending(j => j.CreatedDate)
                    .AsEnumerable()
                    .Select(j => MapToViewModel(j.BackgroundJobId, j.JobType, j.ObjectName, j.Status,
                        j.FileType, j.FileName, GetFileContentType(j.FileType), j.ErrorMessage, j.TotalItems, j.ProgressMessage, j.CreatedDate, j.CompletedDate, j.ParametersJson))
                    .ToList();
            }
        }

        /// <summary>
        /// Marks a Queued or Running job Cancelled but does not interrupt an export already in
        /// progress.
        /// </summary>
        private bool CancelJobMSSQL(long jobId, string userId)
        {
            using (var context = _sqlServerContext.Create())
            {
                var job = context.tQQBackgroundJobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId)
                    .FirstOrDefault();
                // A job already Completed, Failed or Cancelled cannot be cancelled again, so a
                // second cancel of the same job returns false.
                if (job == null || (job.Status != "Queued" && job.Status != "Running")) return false;

                // A cancelled Queued row is never claimed, since the claim selects only Queued
                // rows; for a Running row the worker's callback later sees Cancelled, keeps that
                // status and deletes the file it produced.
                job.Status = "Cancelled";
                job.CompletedDate = DateTime.UtcNow;
                job.ProgressMessage = "Cancelled";
                context.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Only Completed rows of this user qualify; a completed job whose export produced no data
        /// has no FilePath and lands in the second exception.
        /// </summary>
        private byte[] GetJobFileMSSQL(long jobId, string userId)
        {
            using (var context = _sqlServerContext.Create())
            {
                var job = context.tQQBackgroundJobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId && j.Status == "Completed")
                    .FirstOrDefault();
                if (job == null) throw new Exception("Job not found or not completed.");
                if (string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
                    throw new Exception("Export file not found.");
                // Reads the entire file into memory, so very large exports are held whole for the
                // length of the request.
                return File.ReadAllBytes(job.FilePath);
            }
        }

        /// <summary>
        /// Claims the oldest Queued row synchronously, then awaits the export outside the lock; C#
        /// does not allow await inside a lock block, and keeping the export outside lets other
        /// callers claim their own jobs meanwhile.
        /// </summary>
        private async Task ProcessNextJobMSSQL()
        {
            long jobId = 0;
            bool jobClaimed = false;
            string userId = null;
            string parametersJson = null;
            string jobType = null;

            // Claim the job atomically within a lock
            lock (_claimLock)
            {
                using (var context = _sqlServerContext.Create())
                {
                    // Oldest first by CreatedDate, so jobs are processed in creation order across
                    // all users and databases.
                    var job = context.tQQBackgroundJobs
                        .Where(j => j.Status == "Queued")
                        .OrderBy(j => j.CreatedDate)
                        .FirstOrDefault();

                    // Returning from inside the lock releases it; no job was claimed and nothing
                    // is run.
                    if (job == null) return;

                    // The Running status is saved before the lock is released, so the next claimer
                    // in this process no longer sees this row as Queued.
                    job.Status = "Running";
                    job.StartedDate = DateTime.UtcNow;
                    job.ProgressMessage = "Processing...";
                    context.SaveChanges();

                    // The values are copied out because the context is disposed at the end of the
                    // using block, before the export starts.
                    jobId = job.BackgroundJobId;
                    userId = job.UserId;
                    parametersJson = job.ParametersJson;
                    jobType = job.JobType;
                    jobClaimed = true;
                }
            }

            if (!jobClaimed) return;

            // The callback is invoked exactly once with the outcome; it opens its own context
            // because the claim context is already disposed.
            await ExecuteJobAsync(jobId, userId, parametersJson, jobType, (id, status, filePath, fileName, totalItems, error) =>
            {
                using (var ctx = _sqlServerContext.Create())
                {
                    // Re-read by key in a new context so that a status change made by CancelJob
                    // while the export ran is seen.
                    var j = ctx.tQQBackgroundJobs.Find(id);
                    // The row can be gone, for example removed by CleanupExpiredJobs, which
                    // deletes rows of any status; the outcome is then dropped.
                    if (j == null) return;
                    // A row cancelled by CancelJob while the export was running keeps its
                    // Cancelled status, and any file written for it is removed.
                    if (j.Status == "Cancelled") { CleanupJobFile(filePath); return; }
                    j.Status = status;
                    j.FilePath = filePath;
                    j.FileName = fileName;
                    j.TotalItems = totalItems;
                    j.ErrorMessage = error;
                    j.CompletedDate = DateTime.UtcNow;
                    // On failure the error text doubles as the progress message, so the job list
                    // shows why it failed.
                    j.ProgressMessage = status == "Completed" ? "Done" : error;
                    ctx.SaveChanges();
                }
            });
        }

        /// <summary>
        /// Matches rows of any status whose ExpiresDate has passed, including rows still Queued or
        /// Running.
        /// </summary>
        private async Task CleanupExpiredJobsMSSQL()
        {
            using (var context = _sqlServerContext.Create())
            {
                var expired = await context.tQQBackgroundJobs
                    .Where(j => j.ExpiresDate < DateTime.UtcNow)
                    .ToListAsync();

                foreach (var job in expired)
                {
                    // File deletion is best-effort per job, so one locked file does not stop the
                    // rest or block the row removal.
                    if (!string.IsNullOrEmpty(job.FilePath) && File.Exists(job.FilePath))
                    {
                        try { File.Delete(job.FilePath); } catch { }
                    }
                }

                // Saves and logs only when something expired, so an empty run makes no write and
                // no log entry.
                if (expired.Any())
                {
                    context.tQQBackgroundJobs.RemoveRange(expired);
                    await context.SaveChangesAsync();
                    _log.Info($"Cleaned up {expired.Count} expired background jobs");
                }
            }
        }

        #endregion

        #region MySQL Implementation

        /// <summary>
        /// Same logic as CreateJobMSSQL on the MySQL context's tqqbackgroundjobs set; a change to
        /// the stored snapshot fields has to be made in all three create methods to keep the
        /// engines consistent.
        /// </summary>
        private BackgroundJobViewModel CreateJobMySQL(CreateBackgroundJobBindingModel model, string userId)
        {
            using (var context = _mySqlContext.Create())
            {
                var job = new tqqbackgroundjob
                {
                    UserId = userId,
                    DatabaseId = model.DatabaseId,
                    JobType = model.JobType,
                    ObjectId = model.ObjectId,
                    ObjectName = model.ObjectName,
                    Status = "Queued",
                    FileType = model.FileType,
                    ParametersJson = JsonConvert.SerializeObject(new
                    {
                        model.CommandName,
                        model.FileType,
                        model.PELRIMEXParameters,
                        model.DatabaseId,
                        model.ObjectId,
                        model.ObjectName
                    }),
                    CreatedDate = DateTime.UtcNow,
                    ExpiresDate = DateTime.UtcNow.AddHours(24)
                };
                context.tqqbackgroundjobs.Add(job);
                context.SaveChanges();

                return MapToViewModel(job.BackgroundJobId, job.JobType, job.ObjectName, job.Status,
                    job.FileType, job.FileName, null, job.ErrorMessage, job.TotalItems, job.ProgressMessage, job.CreatedDate, job.CompletedDate);
            }
        }

        private BackgroundJobViewModel GetJobMySQL(long jobId, string userId)
        {
            using (var context = _mySqlContext.Create())
            {
                var job = context.tqqbackgroundjobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId)
                    .FirstOrDefault();
                if (job == null) throw new Exception("Job not found.");

                return MapToViewModel(job.BackgroundJobId, job.JobType, job.ObjectName, job.Status,
                    job.FileType, job.FileName, GetFileContentType(job.FileType), job.ErrorMessage, job.TotalItems, job.ProgressMessage, job.CreatedDate, job.CompletedDate, job.ParametersJson);
            }
        }

        /// <summary>
        /// Same 24-hour window and newest-first order as the other engines, with AsEnumerable
        /// placed before the client-side mapping.
        /// </summary>
        private List<BackgroundJobViewModel> GetUserJobsMySQL(string userId, int databaseId)
        {
            using (var context = _mySqlContext.Create())
            {
                var cutoff = DateTime.UtcNow.AddHours(-24);
                return context.tqqbackgroundjobs
                    .Where(j => j.UserId == userId && j.DatabaseId == databaseId && j.CreatedDate > cutoff)
                    .OrderByDescending(j => j.CreatedDate)
                    .AsEnumerable()
                    .Select(j => MapToViewModel(j.BackgroundJobId, j.JobType, j.ObjectName, j.Status,
                        j.FileType, j.FileName, GetFileContentType(j.FileType), j.ErrorMessage, j.TotalItems, j.ProgressMessage, j.CreatedDate, j.CompletedDate, j.ParametersJson))
                    .ToList();
            }
        }

        /// <summary>
        /// Same Queued-or-Running rule as the other engines; a Running job keeps running and its
        /// result is discarded by the worker callback.
        /// </summary>
        private bool CancelJobMySQL(long jobId, string userId)
        {
            using (var context = _mySqlContext.Create())
            {
                var job = context.tqqbackgroundjobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId)
                    .FirstOrDefault();
                if (job == null || (job.Status != "Queued" && job.Status != "Running")) return false;

                job.Status = "Cancelled";
                job.CompletedDate = DateTime.UtcNow;
                job.ProgressMessage = "Cancelled";
                context.SaveChanges();
                return true;
            }
        }

        private byte[] GetJobFileMySQL(long jobId, string userId)
        {
            using (var context = _mySqlContext.Create())
            {
                var job = context.tqqbackgroundjobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId && j.Status == "Completed")
                    .FirstOrDefault();
                if (job == null) throw new Exception("Job not found or not completed.");
                if (string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
                    throw new Exception("Export file not found.");
                return File.ReadAllBytes(job.FilePath);
            }
        }

        /// <summary>
        /// Uses the same static _claimLock as the MSSQL and PostgreSQL claim paths, though only one
        /// engine is active for a given DBSystem value.
        /// </summary>
        private async Task ProcessNextJobMySQL()
        {
            long jobId = 0;
            bool jobClaimed = false;
            string userId = null;
            string parametersJson = null;
            string jobType = null;

            lock (_claimLock)
            {
                using (var context = _mySqlContext.Create())
                {
                    var job = context.tqqbackgroundjobs
                        .Where(j => j.Status == "Queued")
                        .OrderBy(j => j.CreatedDate)
                        .FirstOrDefault();

                    // No Queued row: the lock is released and nothing is claimed.
                    if (job == null) return;

                    job.Status = "Running";
                    job.StartedDate = DateTime.UtcNow;
                    job.ProgressMessage = "Processing...";
                    // Saved while still holding the lock so the row is Running before another
                    // claimer can query.
                    context.SaveChanges();

                    jobId = job.BackgroundJobId;
                    userId = job.UserId;
                    parametersJson = job.ParametersJson;
                    jobType = job.JobType;
                    jobClaimed = true;
                }
            }

            if (!jobClaimed) return;

            await ExecuteJobAsync(jobId, userId, parametersJson, jobType, (id, status, filePath, fileName, totalItems, error) =>
            {
                using (var ctx = _mySqlContext.Create())
                {
                    var j = ctx.tqqbackgroundjobs.Find(id);
                    if (j == null) return;
                    // A row cancelled during the export keeps Cancelled, and the file written for
                    // it is removed.
                    if (j.Status == "Cancelled") { CleanupJobFile(filePath); return; }
                    j.Status = status;
                    j.FilePath = filePath;
                    j.FileName = fileName;
                    j.TotalItems = totalItems;
                    j.ErrorMessage = error;
                    j.CompletedDate = DateTime.UtcNow;
                    j.ProgressMessage = status == "Completed" ? "Done" : error;
                    ctx.SaveChanges();
                }
            });
        }

        /// <summary>
        /// Removes expired rows of any status after deleting their files, logging only when at
        /// least one row was removed.
        /// </summary>
        private async Task CleanupExpiredJobsMySQL()
        {
            using (var context = _mySqlContext.Create())
            {
                var expired = await context.tqqbackgroundjobs
                    .Where(j => j.ExpiresDate < DateTime.UtcNow)
                    .ToListAsync();

                foreach (var job in expired)
                {
                    if (!string.IsNullOrEmpty(job.FilePath) && File.Exists(job.FilePath))
                    {
                        try { File.Delete(job.FilePath); } catch { }
                    }
                }

                if (expired.Any())
                {
                    context.tqqbackgroundjobs.RemoveRange(expired);
                    await context.SaveChangesAsync();
                    _log.Info($"Cleaned up {expired.Count} expired background jobs");
                }
            }
        }

        #endregion

        #region PostgreSQL Implementation

        /// <summary>
        /// Same logic as the other create methods on the PostgreSQL context; the snapshot member
        /// names must match the binding models read back in ExecuteJobAsync.
        /// </summary>
        private BackgroundJobViewModel CreateJobPostgreSQL(CreateBackgroundJobBindingModel model, string userId)
        {
            using (var context = _postgreSqlContext.Create())
            {
                var job = new Models.ModelContexts.PostgreSQLContext.tQQBackgroundJob
                {
                    UserId = userId,
                    DatabaseId = model.DatabaseId,
                    JobType = model.JobType,
                    ObjectId = model.ObjectId,
                    ObjectName = model.ObjectName,
                    Status = "Queued",
                    FileType = model.FileType,
                    ParametersJson = JsonConvert.SerializeObject(new
                    {
                        model.CommandName,
                        model.FileType,
                        model.PELRIMEXParameters,
                        model.DatabaseId,
                        model.ObjectId,
                        model.ObjectName
                    }),
                    CreatedDate = DateTime.UtcNow,
                    ExpiresDate = DateTime.UtcNow.AddHours(24)
                };
                context.tQQBackgroundJobs.Add(job);
                context.SaveChanges();

                return MapToViewModel(job.BackgroundJobId, job.JobType, job.ObjectName, job.Status,
                    job.FileType, job.FileName, null, job.ErrorMessage, job.TotalItems, job.ProgressMessage, job.CreatedDate, job.CompletedDate);
            }
        }

        private BackgroundJobViewModel GetJobPostgreSQL(long jobId, string userId)
        {
            using (var context = _postgreSqlContext.Create())
            {
                var job = context.tQQBackgroundJobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId)
                    .FirstOrDefault();
                if (job == null) throw new Exception("Job not found.");

                return MapToViewModel(job.BackgroundJobId, job.JobType, job.ObjectName, job.Status,
                    job.FileType, job.FileName, GetFileContentType(job.FileType), job.ErrorMessage, job.TotalItems, job.ProgressMessage, job.CreatedDate, job.CompletedDate, job.ParametersJson);
            }
        }

        /// <summary>
        /// Server-side filter on user, database and the 24-hour cutoff, then client-side mapping
        /// after AsEnumerable.
        /// </summary>
        private List<BackgroundJobViewModel> GetUserJobsPostgreSQL(string userId, int databaseId)
        {
            using (var context = _postgreSqlContext.Create())
            {
                var cutoff = DateTime.UtcNow.AddHours(-24);
                return context.tQQBackgroundJobs
                    .Where(j => j.UserId == userId && j.DatabaseId == databaseId && j.CreatedDate > cutoff)
                    .OrderByDescending(j => j.CreatedDate)
                    .AsEnumerable()
                    .Select(j => MapToViewModel(j.BackgroundJobId, j.JobType, j.ObjectName, j.Status,
                        j.FileType, j.FileName, GetFileContentType(j.FileType), j.ErrorMessage, j.TotalItems, j.ProgressMessage, j.CreatedDate, j.CompletedDate, j.ParametersJson))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns true only when a Queued or Running row of this user was switched to Cancelled.
        /// </summary>
        private bool CancelJobPostgreSQL(long jobId, string userId)
        {
            using (var context = _postgreSqlContext.Create())
            {
                var job = context.tQQBackgroundJobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId)
                    .FirstOrDefault();
                if (job == null || (job.Status != "Queued" && job.Status != "Running")) return false;

                job.Status = "Cancelled";
                job.CompletedDate = DateTime.UtcNow;
                job.ProgressMessage = "Cancelled";
                context.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Throws unless the job is Completed for this user and its file still exists on disk.
        /// </summary>
        private byte[] GetJobFilePostgreSQL(long jobId, string userId)
        {
            using (var context = _postgreSqlContext.Create())
            {
                var job = context.tQQBackgroundJobs
                    .Where(j => j.BackgroundJobId == jobId && j.UserId == userId && j.Status == "Completed")
                    .FirstOrDefault();
                if (job == null) throw new Exception("Job not found or not completed.");
                if (string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
                    throw new Exception("Export file not found.");
                return File.ReadAllBytes(job.FilePath);
            }
        }

        /// <summary>
        /// Claim under the shared lock, export outside it, outcome written back through the
        /// callback, as in the other engines.
        /// </summary>
        private async Task ProcessNextJobPostgreSQL()
        {
            long jobId = 0;
            bool jobClaimed = false;
            string userId = null;
            string parametersJson = null;
            string jobType = null;

            lock (_claimLock)
            {
                using (var context = _postgreSqlContext.Create())
                {
                    var job = context.tQQBackgroundJobs
                        .Where(j => j.Status == "Queued")
                        .OrderBy(j => j.CreatedDate)
                        .FirstOrDefault();

                    if (job == null) return;

                    job.Status = "Running";
                    job.StartedDate = DateTime.UtcNow;
                    job.ProgressMessage = "Processing...";
                    // The Running status is saved before the lock is released, so this row cannot
                    // be claimed twice within the process.
                    context.SaveChanges();

                    jobId = job.BackgroundJobId;
                    userId = job.UserId;
                    parametersJson = job.ParametersJson;
                    jobType = job.JobType;
                    jobClaimed = true;
                }
            }

            if (!jobClaimed) return;

            await ExecuteJobAsync(jobId, userId, parametersJson, jobType, (id, status, filePath, fileName, totalItems, error) =>
            {
                using (var ctx = _postgreSqlContext.Create())
                {
                    var j = ctx.tQQBackgroundJobs.Find(id);
                    if (j == null) return;
                    // A Cancelled row is left as it is and the freshly written file is deleted, so
                    // the cancel wins over a late result.
                    if (j.Status == "Cancelled") { CleanupJobFile(filePath); return; }
                    j.Status = status;
                    j.FilePath = filePath;
                    j.FileName = fileName;
                    j.TotalItems = totalItems;
                    j.ErrorMessage = error;
                    j.CompletedDate = DateTime.UtcNow;
                    j.ProgressMessage = status == "Completed" ? "Done" : error;
                    ctx.SaveChanges();
                }
            });
        }

        /// <summary>
        /// Deletes expired rows of any status together with their files on disk.
        /// </summary>
        private async Task CleanupExpiredJobsPostgreSQL()
        {
            using (var context = _postgreSqlContext.Create())
            {
                var expired = await context.tQQBackgroundJobs
                    .Where(j => j.ExpiresDate < DateTime.UtcNow)
                    .ToListAsync();

                foreach (var job in expired)
                {
                    if (!string.IsNullOrEmpty(job.FilePath) && File.Exists(job.FilePath))
                    {
                        try { File.Delete(job.FilePath); } catch { }
                    }
                }

                if (expired.Any())
                {
                    context.tQQBackgroundJobs.RemoveRange(expired);
                    await context.SaveChangesAsync();
                    _log.Info($"Cleaned up {expired.Count} expired background jobs");
                }
            }
        }

        #endregion

        #region Shared Helpers

        /// <summary>
        /// Runs one claimed job and always reports back through updateJob: "Completed" with the
        /// file details, or "Failed" with a message when the export throws or times out.
        /// </summary>
        private async Task ExecuteJobAsync(long jobId, string userId, string parametersJson, string jobType, Action<long, string, string, string, int?, string> updateJob)
        {
            try
            {
                // Limits the export to 30 minutes; the token is passed to the repository, which
                // has to observe it for the timeout to take effect.
                var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
                string fileData;
                string fileName;
                int? totalItems;

                // "ViewTest" jobs go to the view repository; every other JobType, including null,
                // is treated as a query export.
                if (jobType == "ViewTest")
                {
                    var viewModel = JsonConvert.DeserializeObject<ExportTestViewResultBindingModel>(parametersJson);
                    var viewRepo = _repoFactory.ResolveManageViewRepository();
                    var result = await viewRepo.ExportTestViewResult(viewModel, userId, cts.Token);
                    fileData = result.FileData;
                    fileName = result.FileName;
                    totalItems = result.TotalItems;
                }
                else
                {
                    // A JSON snapshot whose names do not match the binding model leaves those
                    // properties at their defaults rather than failing here.
                    var exportModel = JsonConvert.DeserializeObject<ExportQueryResultBindingModel>(parametersJson);
                    var useQueryRepo = _repoFactory.ResolveUseQueryRepository();
                    var result = await useQueryRepo.ExecuteQueryAndExport(exportModel, userId, cts.Token);
                    fileData = result.FileData;
                    fileName = result.FileName;
                    totalItems = result.TotalItems;
                }

                string filePath = null;
                // An empty result still completes the job, but with a null FilePath, so GetJobFile
                // later reports the file as missing.
                if (!string.IsNullOrEmpty(fileData))
                {
                    var tempDir = Path.Combine(Path.GetTempPath(), "PELRIMEXExports");
                    Directory.CreateDirectory(tempDir);
                    // The job id prefix keeps same-named exports apart; job 42 exporting
                    // "report.xlsx" writes "<temp>/PELRIMEXExports/42_report.xlsx".
                    filePath = Path.Combine(tempDir, $"{jobId}_{fileName}");
                    // FileData is Base64 text; invalid Base64 throws FormatException, which the
                    // general catch records as Failed.
                    File.WriteAllBytes(filePath, Convert.FromBase64String(fileData));
                }

                // An exception thrown by this Completed update is caught below, which then calls
                // updateJob again with Failed.
                updateJob(jobId, "Completed", filePath, fileName, totalItems, null);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException, from the 30-minute token or elsewhere, is
                // reported with the timeout message.
                updateJob(jobId, "Failed", null, null, null, "Job timed out after 30 minutes.");
                _log.Warn($"Background job {jobId} timed out");
            }
            catch (Exception ex)
            {
                // The exception message becomes both ErrorMessage and, through the callback,
                // ProgressMessage.
                updateJob(jobId, "Failed", null, null, null, ex.Message);
                _log.Error($"Background job {jobId} failed", ex);
            }
        }

        /// <summary>
        /// Builds the view model; parametersJson is optional, and without it Parameters stays null.
        /// </summary>
        private static BackgroundJobViewModel MapToViewModel(long id, string jobType, string objectName,
            string status, string fileType, string fileName, string fileContentType,
            string errorMessage, int? totalItems, string progressMessage, DateTime createdDate, DateTime? completedDate,
            string parametersJson = null)
        {
            // Extract PELRIMEXParameters from stored JSON so the job list can display them
            List<BackgroundJobParamViewModel> parameters = null;
            // Without stored JSON the Parameters list stays null rather than empty.
            if (!string.IsNullOrEmpty(parametersJson))
            {
                try
                {
                    // Parsed as dynamic so only PELRIMEXParameters is read and the rest of the stored
                    // shape does not need a matching class.
                    dynamic parsed = JsonConvert.DeserializeObject<dynamic>(parametersJson);
                    // Absent PELRIMEXParameters yields null, leaving Parameters null.
                    var rawParams = parsed.PELRIMEXParameters;
                    if (rawParams != null)
                    {
                        // Assigned before the loop, so an exception partway through, such as a
                        // null ParameterName reaching TrimStart, leaves the entries added so far.
                        parameters = new List<BackgroundJobParamViewModel>();
                        foreach (var p in rawParams)
                        {
                            string paramName = (string)p.ParameterName;
                            // A null value becomes an empty string, and a non-string value is
                            // turned into its text form.
                            string paramValue = p.Value != null ? (string)p.Value.ToString() : "";
                            // Paging parameters are hidden with or without their "@" prefix;
                            // [{@Region, EU}, {@RowIndex, 0}] yields a single entry Region=EU.
                            if (paramName != "@RowIndex" && paramName != "@RowSize" && paramName != "RowIndex" && paramName != "RowSize" && paramName != "TotalRows" && paramName != "@TotalRows")
                            {
                                // Only leading "@" characters are trimmed, so "@Region" is shown
                                // as "Region".
                                parameters.Add(new BackgroundJobParamViewModel { Name = paramName.TrimStart('@'), Value = paramValue });
                            }
                        }
                    }
                }
                catch { /* malformed JSON — skip parameters */ }
            }

            return new BackgroundJobViewModel
            {
                BackgroundJobId = id,
                JobType = jobType,
                ObjectName = objectName,
                Status = status,
                FileType = fileType,
                FileName = fileName,
                FileContentType = fileContentType,
                ErrorMessage = errorMessage,
                TotalItems = totalItems,
                ProgressMessage = progressMessage,
                CreatedDate = createdDate,
                CompletedDate = completedDate,
                Parameters = parameters
            };
        }

        /// <summary>
        /// Maps a stored file type to the HTTP content type used for downloads, ignoring case, so
        /// "xlsx" and "XLSX" both map to the spreadsheet type.
        /// </summary>
        private static string GetFileContentType(string fileType)
        {
            // A job without a file type gets no content type at all, unlike an unknown type.
            if (string.IsNullOrEmpty(fileType)) return null;
            switch (fileType.ToUpper())
            {
                case "XLSX": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case "CSV": return "text/csv";
                case "JSON": return "application/json";
                // Any other non-empty type is served as generic binary.
                default: return "application/octet-stream";
            }
        }

        #endregion
    }
}
