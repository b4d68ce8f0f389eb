using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;
using static WelveRio.Helpers.Constants;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// Log of a notification (e-mail) sent, or about to be sent, to a user.
    /// </summary>
    [Table("tQQNotificationLog", Schema = "dbo")]
    public class tQQNotificationLog
    {
        [Key]
        public int Id { get; set; }

        public string RecipientName { get; set; }

        public string RecipientEmail { get; set; }

        public string Subject { get; set; }

        public Status SentStatus { get; set; }

        public CommChannelType CommChannel { get; set; }

        public MessageType MessageType { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Stamps the row with the current time and saves it through the given context.
        /// </summary>
        public async Task CreateNotificationLog(SQLServerEQQueryEntities context)
        {
            CreatedDate = DateTime.Now;
            context.tQQNotificationLogs.Add(this);
            await context.SaveChangesAsync();
        }
    }
}
