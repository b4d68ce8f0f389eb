using System;
using System.Threading.Tasks;
using System.Web;

namespace WelveRio.Services.IServices
{
    /// <summary>
    /// Records unhandled exceptions in tQQErrorLog.
    /// </summary>
    public interface IErrorLoggerService
    {
        Task LogExceptionAsync(Exception exception, HttpContext httpContext, string correlationId = null);
    }
}
