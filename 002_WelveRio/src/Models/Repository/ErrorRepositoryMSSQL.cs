/*
 * Stores error records in the database reached through ISQLServerPELRIMEXDbContext. The exception
 * overload turns an exception into a tQQErrorLog and passes it to the entity overload. That
 * overload fills in a missing id and time, adds the row through a newly created context and saves
 * it. Any failure while saving is swallowed, so logging never throws back to the caller.
 */
using System;
using System.Threading.Tasks;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.Repository
{
    public class ErrorRepositoryMSSQL : IErrorRepository
    {
        /// <summary>
        /// Factory only: each log call creates and disposes its own context instead of keeping one
        /// open.
        /// </summary>
        private readonly ISQLServerPELRIMEXDbContext _context;

        public ErrorRepositoryMSSQL(ISQLServerPELRIMEXDbContext context)
        {
            _context = context;
        }

        public async Task LogErrorAsync(tQQErrorLog entity)
        {
            try
            {
                using (var context = _context.Create())
                {
                    if (entity != null)
                    {
                        // Guid.Empty and default(DateTime) count as unset and are replaced, so
                        // callers may leave both blank.
                        if (entity.ErrorId == Guid.Empty)
                            entity.ErrorId = Guid.NewGuid();

                        if (entity.TimeUtc == default(DateTime))
                            entity.TimeUtc = DateTime.UtcNow;

                        context.Set<tQQErrorLog>().Add(entity);
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception)
            {
                // ignore logging errors
            }
        }

        public async Task LogErrorAsync(Exception ex, string context = null, string correlationId = null)
        {
            // A null exception records nothing and returns at once.
            if (ex == null) return;

            // Application receives the caller's context text, and AllXml receives the full
            // ToString output including the stack trace.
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
