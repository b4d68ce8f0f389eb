/*
 * Does the same error logging as the SQL Server repository, but against the IMySQLEQQDbContext
 * database. An exception is turned into a tQQErrorLog, missing id and time are filled in, and the
 * row is saved through a short-lived context. A failed save is swallowed by the bare catch.
 */
using System;
using System.Threading.Tasks;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Models.Repository
{
    public class ErrorRepositoryMySQL: IErrorRepository
    {
        /// <summary>
        /// Creates a new context for each call, and the using block disposes it.
        /// </summary>
        private readonly IMySQLEQQDbContext _context;

        public ErrorRepositoryMySQL(IMySQLEQQDbContext context)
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
                        // An entity arriving with an empty id or the default time gets a new Guid
                        // or the current UTC time.
                        if (entity.ErrorId == Guid.Empty)
                            entity.ErrorId = Guid.NewGuid();

                        if (entity.TimeUtc == default(DateTime))
                            entity.TimeUtc = DateTime.UtcNow;

                        context.Set<tQQErrorLog>().Add(entity);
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
            // Null exceptions are ignored.
            if (ex == null) return;

            // User stays null and StatusCode stays 0; Host is this machine's name.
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
