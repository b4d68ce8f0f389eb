using System;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using log4net;
using Newtonsoft.Json;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Sends the account e-mails (HTML bodies) over SMTP. Host, port, credentials and the sender
    /// come from &lt;system.net&gt;&lt;mailSettings&gt;&lt;smtp&gt; in Web.config.
    /// </summary>
    public class EmailService : IIdentityMessageService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(EmailService));

        public Task SendAsync(IdentityMessage message)
        {
            return SendEmailAsync(message);
        }

        /// <summary>
        /// True when the mail server took the message; false when sending failed (the failure is
        /// logged).
        /// </summary>
        public async Task<bool> SendEmailAsync(IdentityMessage message)
        {
            try
            {
                using (var mail = new MailMessage())
                using (var client = new SmtpClient())
                {
                    mail.To.Add(message.Destination);
                    mail.Subject = message.Subject;
                    mail.Body = message.Body;
                    mail.IsBodyHtml = true;
                    await client.SendMailAsync(mail).ConfigureAwait(false);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Sending e-mail failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Hands the message to the mail connector at url (a POST of the message as JSON); the
        /// connector builds and sends the e-mail. A refusal throws.
        /// </summary>
        public async Task SendEmailWithConnector(IdentityMessage message, string url)
        {
            using (var client = new HttpClient())
            {
                var content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// The connector call of the MySQL user-creation path; the same request.
        /// </summary>
        public Task SendEmailWithConnectorMySQL(IdentityMessage message, string url)
        {
            return SendEmailWithConnector(message, url);
        }
    }
}
