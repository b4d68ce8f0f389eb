/*
 * Writes audit records to whichever of three database backends is configured, gated by on/off
 * settings. AuditLoggerStrategyFactory reads ConnectionSQLModel.DBSystem and wraps the matching
 * injected context in a per-database strategy. AuditLoggerService takes one strategy when it is
 * constructed and routes every event through its own LogAsync, which checks the master
 * AuditEnabled switch. Most typed event methods first check their own setting. Each strategy
 * builds the same record from the arguments plus the X-Database-Id request header and the session
 * id, saves it in a fresh context, and logs any failure instead of rethrowing it.
 */
using WelveRio.Helpers;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Web;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Holds all three context factories so the choice of backend can wait until
    /// GetAuditLoggerStrategy is called.
    /// </summary>
    public class AuditLoggerStrategyFactory : IAuditLoggerStrategyFactory
    {
        private readonly ISQLServerPELRIMEXDbContext _mSSQLEQQDbContext;
        private readonly IMySQLEQQDbContext _mySQLEQQDbContext;
        private readonly IPostgreSQLEQQDbContext _postgreSQLEQQDbContext;


        public AuditLoggerStrategyFactory(ISQLServerPELRIMEXDbContext mSSQLEQQDbContext, IMySQLEQQDbContext mySQLEQQDbContext, IPostgreSQLEQQDbContext postgreSQLEQQDbContext)
        {
            _mSSQLEQQDbContext = mSSQLEQQDbContext;
            _mySQLEQQDbContext = mySQLEQQDbContext;
            _postgreSQLEQQDbContext = postgreSQLEQQDbContext;
        }

        /// <summary>
        /// Returns a new strategy on each call, chosen from the current DBSystem value; an
        /// unrecognized value throws InvalidOperationException, which surfaces when an
        /// AuditLoggerService is constructed.
        /// </summary>
        public IAuditLoggerStrategy GetAuditLoggerStrategy()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    return new AuditLoggerMSSQL(_mSSQLEQQDbContext);
                case Constants.DBSystemName.MySQL:
                    return new AuditLoggerMySQL(_mySQLEQQDbContext);
                case Constants.DBSystemName.PostgreSQL:
                    return new AuditLoggerPostgreSQL(_postgreSQLEQQDbContext);
                default:
                    throw new InvalidOperationException($"Database type {ConnectionSQLModel.DBSystem} not supported.");
            }
        }
    }
    /// <summary>
    /// SQL Server strategy; the MySQL and PostgreSQL classes below follow the same steps and differ
    /// only in the context interface and entity type.
    /// </summary>
    public class AuditLoggerMSSQL : IAuditLoggerStrategy
    {
        private readonly ISQLServerPELRIMEXDbContext _context;
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditLoggerMSSQL));

        public AuditLoggerMSSQL(ISQLServerPELRIMEXDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Any exception thrown inside is written to the class log and the returned task completes
        /// normally, so a failed audit write does not break the operation being audited.
        /// </summary>
        public async Task LogAsync(string userId, Constants.AuditAction action, string entityType, string entityId = null, object details = null, string ipAddress = null)
        {
            try
            {
                // Create() yields a new context per call, disposed when the using block ends, so
                // no tracked entities are shared between audit writes.
                using (var context = _context.Create())
                {
                    // Extract DatabaseId from the request header
                    var dbIdHeader = HttpContext.Current?.Request?.Headers["X-Database-Id"];
                    // A header of "42" yields 42; a missing, blank or non-numeric header such as
                    // "abc" leaves DatabaseId null. The header and session are read before the
                    // first await, so they see the caller's request, and outside a request the
                    // null-conditional operators give null.
                    int? databaseId = null;
                    if (!string.IsNullOrWhiteSpace(dbIdHeader) && int.TryParse(dbIdHeader, out int parsedDbId))
                    {
                        databaseId = parsedDbId;
                    }

                    // Details is serialized to JSON with default settings, so new { ViewName =
                    // "Sales" } is stored as {"ViewName":"Sales"}; the action enum is stored by
                    // its name and the timestamp in UTC.
                    var auditLog = new ModelContexts.SQLServerContext.tQQAuditLog
                    {
                        UserId = userId,
                        Action = action.ToString(),
                        EntityType = entityType,
                        EntityId = entityId,
                        Details = details != null ? JsonConvert.SerializeObject(details) : null,
                        IPAddress = ipAddress,
                        DatabaseId = databaseId,
                        Timestamp = DateTime.UtcNow,
                        SessionId = HttpContext.Current?.Session?.SessionID
                    };
                    context.tQQAuditLogs.Add(auditLog);

                    await context.SaveChangesAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to write audit log", ex);
            }
        }

    }
    /// <summary>
    /// Same flow as AuditLoggerMSSQL, against the MySQL context and its tqqauditlog entity.
    /// </summary>
    public class AuditLoggerMySQL : IAuditLoggerStrategy
    {
        private readonly IMySQLEQQDbContext _context;
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditLoggerMySQL));

        public AuditLoggerMySQL(IMySQLEQQDbContext context)
        {
            _context = context;
        }

        public async Task LogAsync(string userId, Constants.AuditAction action, string entityType, string entityId = null, object details = null, string ipAddress = null)
        {
            try
            {
                using (var context = _context.Create())
                {
                    // Extract DatabaseId from the request header
                    var dbIdHeader = HttpContext.Current?.Request?.Headers["X-Database-Id"];
                    int? databaseId = null;
                    if (!string.IsNullOrWhiteSpace(dbIdHeader) && int.TryParse(dbIdHeader, out int parsedDbId))
                    {
                        databaseId = parsedDbId;
                    }

                    var auditLog = new tqqauditlog
                    {
                        UserId = userId,
                        Action = action.ToString(),
                        EntityType = entityType,
                        EntityId = entityId,
                        Details = details != null ? JsonConvert.SerializeObject(details) : null,
                        IPAddress = ipAddress,
                        DatabaseId = databaseId,
                        Timestamp = DateTime.UtcNow,
                        SessionId = HttpContext.Current?.Session?.SessionID
                    };
                    context.tqqauditlogs.Add(auditLog);

                    await context.SaveChangesAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to write audit log", ex);
            }
        }

    }
    /// <summary>
    /// Same flow as AuditLoggerMSSQL, against the PostgreSQL context and its own tQQAuditLog type.
    /// </summary>
    public class AuditLoggerPostgreSQL : IAuditLoggerStrategy
    {
        private readonly IPostgreSQLEQQDbContext _context;
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditLoggerPostgreSQL));

        public AuditLoggerPostgreSQL(IPostgreSQLEQQDbContext context)
        {
            _context = context;
        }

        public async Task LogAsync(string userId, Constants.AuditAction action, string entityType, string entityId = null, object details = null, string ipAddress = null)
        {
            try
            {
                using (var context = _context.Create())
                {
                    // Extract DatabaseId from the request header
                    var dbIdHeader = HttpContext.Current?.Request?.Headers["X-Database-Id"];
                    int? databaseId = null;
                    if (!string.IsNullOrWhiteSpace(dbIdHeader) && int.TryParse(dbIdHeader, out int parsedDbId))
                    {
                        databaseId = parsedDbId;
                    }

                    var auditLog = new ModelContexts.PostgreSQLContext.tQQAuditLog
                    {
                        UserId = userId,
                        Action = action.ToString(),
                        EntityType = entityType,
                        EntityId = entityId,
                        Details = details != null ? JsonConvert.SerializeObject(details) : null,
                        IPAddress = ipAddress,
                        DatabaseId = databaseId,
                        Timestamp = DateTime.UtcNow,
                        SessionId = HttpContext.Current?.Session?.SessionID
                    };
                    context.tQQAuditLogs.Add(auditLog);

                    await context.SaveChangesAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to write audit log", ex);
            }
        }

    }

    // Audit logging service
    public class AuditLoggerService : IAuditLoggerService
    {
        private readonly IAuditLoggerStrategy _strategy;
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuditLoggerService));

        /// <summary>
        /// The strategy is fixed here, so a later change to DBSystem does not affect an existing
        /// instance, and an unsupported DBSystem makes construction throw.
        /// </summary>
        public AuditLoggerService(IAuditLoggerStrategyFactory factory)
        {
            _strategy = factory.GetAuditLoggerStrategy();
        }

        /// <summary>
        /// Master gate: the typed methods below call this after their own setting check, so most
        /// events are written only when both their setting and AuditEnabled are on.
        /// </summary>
        public async Task LogAsync(string userId, Constants.AuditAction action, string entityType, string entityId = null, object details = null, string ipAddress = null)
        {
            // A setting without a value is treated as off.
            bool? auditSetting = Settings.Default.AuditEnabled;
            bool getAuditEnabled = auditSetting.HasValue ? auditSetting.Value : false;
            if (!getAuditEnabled)
            {
                _log.Info("Audit logging is disabled.");
                return;
            }
            await _strategy.LogAsync(userId, action, entityType, entityId, details, ipAddress).ConfigureAwait(false);
        }

        /// <summary>
        /// viewId becomes the entity id as text, or null when absent; the view name goes into the
        /// JSON details.
        /// </summary>
        public async Task LogViewAccessAsync(string userId, int? viewId, string viewName, string ipAddress = null)
        {
            bool? auditSetting = Settings.Default.AuditLogViewAccess;
            bool getAuditLogViewAccess = auditSetting.HasValue ? auditSetting.Value : false;
            if (!getAuditLogViewAccess)
            {
                _log.Info("View access logging is disabled.");
                return;
            }
            await LogAsync(userId, Constants.AuditAction.View, "View", viewId?.ToString(), new { ViewName = viewName }, ipAddress).ConfigureAwait(false);
        }

        public async Task LogQueryAccessAsync(string userId, int? queryId, string queryName, string ipAddress = null)
        {
            bool? auditSetting = Settings.Default.AuditLogQueryAccess;
            bool getAuditLogQueryAccess = auditSetting.HasValue ? auditSetting.Value : false;
            if (!getAuditLogQueryAccess)
            {
                _log.Info("Query access logging is disabled.");
                return;
            }
            await LogAsync(userId, Constants.AuditAction.QueryAccess, "Query", queryId?.ToString(), new { QueryName = queryName }, ipAddress).ConfigureAwait(false);
        }

        /// <summary>
        /// The row count and the whole parameter list, when given, are serialized into details, so
        /// the stored text grows with the number of parameters.
        /// </summary>
        public async Task LogQueryExecutionAsync(string userId, int? queryId, string queryName, int recordCount, string ipAddress = null, System.Collections.Generic.List<DataControllerModels.PELRIMEXParameter> parameters = null)
        {
            bool? auditSetting = Settings.Default.AuditLogQueryExecution;
            bool getAuditLogQueryExecution = auditSetting.HasValue ? auditSetting.Value : false;
            if (!getAuditLogQueryExecution)
            {
                _log.Info("Query execution logging is disabled.");
                return;
            }
            await LogAsync(userId, Constants.AuditAction.QueryExecution, "Query", queryId?.ToString(), new { QueryName = queryName, RecordCount = recordCount, Parameters = parameters }, ipAddress).ConfigureAwait(false);
        }

        /// <summary>
        /// Successful logins skip the failed-attempts setting and depend only on AuditEnabled,
        /// while failures need both. For example, with AuditLogFailedAttempts off, success=true is
        /// recorded as Login and success=false returns early.
        /// </summary>
        public async Task LogLoginAsync(string userId, bool success, string ipAddress = null, string userAgent = null)
        {
            bool? auditSetting = Settings.Default.AuditLogFailedAttempts;
            bool getAuditLogFailedAttempts = auditSetting.HasValue ? auditSetting.Value : false;
            if (!getAuditLogFailedAttempts && !success)
            {
                _log.Info("Login failure logging is disabled.");
                return;
            }
            await LogAsync(userId, success ? Constants.AuditAction.Login : Constants.AuditAction.FailedLogin, "Authentication", null, new { Success = success, UserAgent = userAgent }, ipAddress).ConfigureAwait(false);
        }
        /// <summary>
        /// Has no setting of its own, so a logout is recorded whenever AuditEnabled is on.
        /// </summary>
        public async Task LogOutAsync(string userId, bool success, string ipAddress = null, string userAgent = null)
        {
            await LogAsync(userId, Constants.AuditAction.Logout, "Authentication", null, new { Success = success, UserAgent = userAgent }, ipAddress).ConfigureAwait(false);
        }

        /// <summary>
        /// The caller's action text goes into details, while the recorded action is AdminAction
        /// under entity type "Administration".
        /// </summary>
        public async Task LogAdminActionAsync(string userId, string action, string details, string ipAddress = null)
        {
            bool? auditSetting = Settings.Default.AuditLogAdminActions;
            bool getAuditLogAdminActions = auditSetting.HasValue ? auditSetting.Value : false;
            if (!getAuditLogAdminActions)
            {
                _log.Info("Admin action logging is disabled.");
                return;
            }
            await LogAsync(userId, Constants.AuditAction.AdminAction, "Administration", null, new { Action = action, Details = details }, ipAddress).ConfigureAwait(false);
        }
    }
}
