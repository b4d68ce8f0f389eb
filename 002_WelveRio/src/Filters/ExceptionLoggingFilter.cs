/*
 * Logs unhandled Web API action exceptions through IErrorLoggerService, passing the current
 * HttpContext and any X-Correlation-Id header. It never sets a response, so the exception
 * continues on to Web API's normal error handling.
 */
using WelveRio.Services.IServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Filters;

namespace WelveRio.Filters
{
    public class ExceptionLoggingFilter : ExceptionFilterAttribute
    {
        private readonly IErrorLoggerService _errorLoggerService;

        public ExceptionLoggingFilter(IErrorLoggerService errorLoggerService)
        {
            _errorLoggerService = errorLoggerService;
        }

        public override async Task OnExceptionAsync(HttpActionExecutedContext context, CancellationToken cancellationToken)
        {
            if (context?.Exception != null)
            {
                // Repeated X-Correlation-Id headers are joined with commas, so "a" and "b" become
                // "a,b"; a missing header gives null.
                try
                {
                    // 🔹 Get X-Correlation-Id if present
                    string correlationId = context.Request?.Headers?.Contains("X-Correlation-Id") == true
                        ? string.Join(",", context.Request.Headers.GetValues("X-Correlation-Id"))
                        : null;

                    // 🔹 Log exception with correlationId
                    await _errorLoggerService.LogExceptionAsync(context.Exception, HttpContext.Current, correlationId);
                }
                catch
                {
                    // 🔹 Swallow logging errors so API response is unaffected
                }

                // Reached only when an exception is present.
                await base.OnExceptionAsync(context, cancellationToken);
            }
        }
    }
}
