/*
 * Asynchronous clean-up of expired MFA records, with an int result.
 */
using System.Threading.Tasks;

namespace WelveRio.Services.IServices
{
    public interface IMfaCleanupService
    {
        Task<int> CleanupExpiredMfaRecords();
    }
}
