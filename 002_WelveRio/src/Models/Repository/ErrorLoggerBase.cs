/*
 * Turns an exception and its HTTP context into one error-log entity and hands it to the injected
 * repository to store. LogExceptionAsync fills the columns from the innermost exception. BuildXml
 * serializes the outer exception's full detail, adding request server variables through Item when
 * a request is available. The status code and the UTC time are each computed once and shared by
 * the columns and the XML.
 */
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.SQLServerContext;
using WelveRio.Services.IServices;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Records an unhandled exception as one row of tQQErrorLog, with the request it came from.
    /// The subclasses pick the error repository of their database system.
    /// </summary>
    public abstract class ErrorLoggerBase : IErrorLoggerService
    {
        private readonly IErrorRepository _errorRepository;

        protected ErrorLoggerBase(IErrorRepository errorRepository)
        {
            _errorRepository = errorRepository;
        }

        public async Task LogExceptionAsync(Exception exception, HttpContext httpContext, string correlationId = null)
        {
            // Nothing to record without an exception.
            if (exception == null)
            {
                return;
            }

            // GetBaseException follows InnerException to the innermost exception, so the columns
            // name the root cause. BuildXml still receives the outer exception, whose ToString
            // includes the whole chain.
            Exception baseException = exception.GetBaseException();
            HttpRequest request = null;
            string user = null;
            if (httpContext != null)
            {
                try
                {
                    // When this read throws HttpException, request stays null and BuildXml leaves
                    // out serverVariables.
                    request = httpContext.Request;
                }
                catch (HttpException)
                {
                    // No request is attached to this context (for example during start-up).
                }
                // The user stays null when there is no principal, no identity, or the identity is
                // not authenticated, so anonymous requests record no name.
                user = httpContext.User?.Identity?.IsAuthenticated == true ? httpContext.User.Identity.Name : null;
            }

            var httpException = exception as HttpException;
            // For example, an HttpException carrying 404 is logged as 404, while any other
            // exception type is logged as 500.
            int statusCode = httpException != null ? httpException.GetHttpCode() : 500;
            // The time is read once so the TimeUtc column and the XML time attribute match
            // exactly.
            DateTime timeUtc = DateTime.UtcNow;

            var entity = new tQQErrorLog
            {
                ErrorId = Guid.NewGuid(),
                Application = HostingEnvironment.ApplicationVirtualPath ?? AppDomain.CurrentDomain.FriendlyName,
                Host = Environment.MachineName,
                Type = baseException.GetType().FullName,
                Source = baseException.Source,
                Message = baseException.Message,
                User = user,
                StatusCode = statusCode,
                TimeUtc = timeUtc,
                AllXml = BuildXml(exception, request, user, statusCode, timeUtc, correlationId),
                CorrelationId = correlationId
            };

            await _errorRepository.LogErrorAsync(entity);
        }

        private static string BuildXml(Exception exception, HttpRequest request, string user, int statusCode, DateTime timeUtc, string correlationId)
        {
            var error = new XElement("error",
                new XAttribute("host", Environment.MachineName),
                new XAttribute("type", exception.GetType().FullName),
                new XAttribute("message", exception.Message ?? string.Empty),
                new XAttribute("source", exception.Source ?? string.Empty),
                new XAttribute("detail", exception.ToString()),
                new XAttribute("user", user ?? string.Empty),
                new XAttribute("time", timeUtc.ToString("o")),
                new XAttribute("statusCode", statusCode));
            // A null or empty id leaves the attribute out rather than writing it empty.
            if (!string.IsNullOrEmpty(correlationId))
            {
                error.Add(new XAttribute("correlationId", correlationId));
            }
            if (request != null)
            {
                error.Add(new XElement("serverVariables",
                    Item("HTTP_METHOD", request.HttpMethod),
                    Item("URL", request.RawUrl),
                    Item("REMOTE_ADDR", request.UserHostAddress),
                    Item("HTTP_USER_AGENT", request.UserAgent)));
            }
            // DisableFormatting keeps the XML on a single line with no indentation.
            return error.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Item(string name, string value)
        {
            // A null value becomes an empty string, so the string attribute is always present.
            return new XElement("item", new XAttribute("name", name), new XElement("value", new XAttribute("string", value ?? string.Empty)));
        }
    }
}
