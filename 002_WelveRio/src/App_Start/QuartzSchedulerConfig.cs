/*
 * Schedules four repeating jobs on a Quartz scheduler, then starts it. Every job carries the Unity
 * container in its job data. At each firing a job reads the container back through Resolve,
 * resolves its service and hands the call to Run, which logs any failure instead of passing it to
 * Quartz.
 */
namespace WelveRio.App_Start
{
    using System;
    using System.Threading.Tasks;
    using log4net;
    using Quartz;
    using Quartz.Impl;
    using Unity;
    using WelveRio.Services.IServices;

    /// <summary>
    /// Starts the in-memory Quartz scheduler with the periodic work the services offer: background
    /// job processing and expiry, audit log cleanup and MFA record cleanup. Each run resolves its
    /// service from the container handed in by WebApiConfig.Register.
    /// </summary>
    public static class QuartzSchedulerConfig
    {
        private const string ContainerKey = "container";

        public static async Task Start(IUnityContainer container)
        {
            var scheduler = await new StdSchedulerFactory().GetScheduler();
            // The job classes take no constructor arguments, so the container reaches them through
            // this map under ContainerKey.
            var data = new JobDataMap { { ContainerKey, container } };

            // The intervals are 5 seconds, 1 hour, 1 day and 1 hour. With StartNow, each job first
            // fires as soon as scheduler.Start runs.
            await Schedule<ProcessBackgroundJobsJob>(scheduler, data, TimeSpan.FromSeconds(5));
            await Schedule<CleanupExpiredBackgroundJobsJob>(scheduler, data, TimeSpan.FromHours(1));
            await Schedule<AuditCleanupJob>(scheduler, data, TimeSpan.FromDays(1));
            await Schedule<MfaCleanupJob>(scheduler, data, TimeSpan.FromHours(1));

            // All four jobs are scheduled before Start, so none fires until every one is
            // registered.
            await scheduler.Start();
        }

        private static Task Schedule<TJob>(IScheduler scheduler, JobDataMap data, TimeSpan interval) where TJob : IJob
        {
            // The job and trigger names come from the class name, so each job class can be
            // scheduled only once per scheduler.
            var job = JobBuilder.Create<TJob>().WithIdentity(typeof(TJob).Name).UsingJobData(data).Build();
            var trigger = TriggerBuilder.Create()
                .WithIdentity(typeof(TJob).Name + "Trigger")
                .StartNow()
                .WithSimpleSchedule(s => s.WithInterval(interval).RepeatForever())
                .Build();
            return scheduler.ScheduleJob(job, trigger);
        }

        private static T Resolve<T>(IJobExecutionContext context)
        {
            // MergedJobDataMap holds the entry Start put in, so this cast yields the container
            // passed to Start.
            return ((IUnityContainer)context.MergedJobDataMap[ContainerKey]).Resolve<T>();
        }

        /// <summary>
        /// A run that outlasts its 5-second interval delays the next firing instead of overlapping
        /// it.
        /// </summary>
        [DisallowConcurrentExecution]
        public class ProcessBackgroundJobsJob : IJob
        {
            /// <summary>
            /// Resolution happens inside the lambda Run awaits, so a failure to resolve the service
            /// is logged like any other failure.
            /// </summary>
            public Task Execute(IJobExecutionContext context) => Run(() => Resolve<IBackgroundJobService>(context).ProcessNextJob());
        }

        [DisallowConcurrentExecution]
        public class CleanupExpiredBackgroundJobsJob : IJob
        {
            public Task Execute(IJobExecutionContext context) => Run(() => Resolve<IBackgroundJobService>(context).CleanupExpiredJobs());
        }

        [DisallowConcurrentExecution]
        public class AuditCleanupJob : IJob
        {
            public Task Execute(IJobExecutionContext context) => Run(() => Resolve<IAuditCleanupService>(context).CleanupOldAuditLogs());
        }

        [DisallowConcurrentExecution]
        public class MfaCleanupJob : IJob
        {
            public Task Execute(IJobExecutionContext context) => Run(() => Resolve<IMfaCleanupService>(context).CleanupExpiredMfaRecords());
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(QuartzSchedulerConfig));

        /// <summary>
        /// The task is awaited inside the try, so both synchronous throws and faults of the
        /// returned task are caught.
        /// </summary>
        private static async Task Run(Func<Task> work)
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                // A failed run is logged and tried again at the next trigger.
                Log.Error("Scheduled job failed", ex);
            }
        }
    }
}
