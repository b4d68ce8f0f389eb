using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Runs each request with the UI culture (the language of messages) its Accept-Language header
    /// asks for first (by quality), when that culture exists. The formatting culture is left as it
    /// is, so numbers and dates read and written by the API do not change with the caller.
    /// </summary>
    public class LanguageMessageHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var languages = request.Headers.AcceptLanguage
                .OrderByDescending(l => l.Quality ?? 1.0)
                .Select(l => l.Value);
            foreach (var language in languages)
            {
                CultureInfo culture;
                try
                {
                    culture = CultureInfo.GetCultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }
                Thread.CurrentThread.CurrentUICulture = culture;
                break;
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
