/*
 * Writes error rows to the database behind IPostgreSQLEQQDbContext, with the same flow as the
 * other error repositories. The exception overload builds the entity, the entity overload fills in
 * the id and timestamp and saves, and any exception is swallowed.
 */
using System;
using System.Threading.Tasks;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.Repository
{
    public class ErrorRepositoryPostgreSQL: IErrorRepository
    {
        /// <summary>
        /// Used only as a factory; no context lives beyond a single log call.
        /// </summary>
        private readonly IPostgreSQLEQQDbContext _context;

        public ErrorRepositoryPostgreSQL(IPostgreSQLEQQDbContext context)
        {
            _context = context;
        }

        public async Task LogErrorAsync(tQQErrorLog entity)
        {
            try
            {
                using (var context = _context.Create())
                {
                    // With a null entity nothing is saved, but a context has already been created
                    // and is disposed.
                    if (entity != null)
                    {
                        if (entity.ErrorId == Guid.Empty)
                            entity.ErrorId = Guid.NewGuid();

                        if (entity.TimeUtc == default(DateTime))
                            entity.TimeUtc = DateTime.UtcNow;

                        context.Set<tQQErrorLog>().Add(entity);
                        // The save runs before the using block ends, so the row is written before
                        // the context is disposed.
                        context.SaveChanges();
                    }
                }
            }
            catch
            {
                // ignore logging errors
            }
        }

        public async Task LogErrorAsync(Exception ex, string context = null, string correlationId = null)
        {
            // No record is written for a null exception.
            if (ex == null) return;

            // Every call gets a fresh Guid, so logging the same exception twice produces two
            // distinct rows.
            var entity = new tQQErrorLog
            {
                ErrorId = Guid.NewGuid(),
                Message = ex.Message,
                Type = ex.GetType().FullName,
                Source = ex.Source,
                AllXml = ex.ToString(),
                TimeUtc = DateTime.UtcNow,
                Application = context,
                Host = Environment.MachineName,
                User = null,
                CorrelationId = correlationId,
                StatusCode = 0
            };
            
            await LogErrorAsync(entity);
        }
    }
}
