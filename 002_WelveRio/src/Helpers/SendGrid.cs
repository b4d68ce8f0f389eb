using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;
using log4net;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Sends e-mails from the default sender over SMTP (&lt;system.net&gt;&lt;mailSettings&gt; in
    /// Web.config).
    /// </summary>
    public class SendGrid
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SendGrid));

        /// <summary>
        /// Sends one HTML e-mail to all recipients; true when the server took it, false when the
        /// sending failed (the failure is logged). The send is given up after timeoutSeconds.
        /// </summary>
        public async Task<bool> SendDefaultEmailAsync(List<string> recipients, string subject, string body, int timeoutSeconds = 100)
        {
            try
            {
                using (var mail = new MailMessage())
                using (var client = new SmtpClient())
                {
                    foreach (var recipient in recipients)
                    {
                        mail.To.Add(recipient);
                    }
                    mail.Subject = subject;
                    mail.Body = body;
                    mail.IsBodyHtml = true;
                    client.Timeout = timeoutSeconds * 1000;
                    await client.SendMailAsync(mail).ConfigureAwait(false);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                _log.Error("Sending e-mail failed.", ex);
                return false;
            }
        }
    }
}
