using WelveRio.Models.ModelContexts.SQLServerContext;
using System;
using System.Threading.Tasks;

namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Writes rows of tQQErrorLog; failures while writing are swallowed by the implementations.
    /// </summary>
    public interface IErrorRepository
    {
        Task LogErrorAsync(tQQErrorLog entity);
        Task LogErrorAsync(Exception ex, string context = null, string correlationId = null);
    }
}
