using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveRio.Models.ModelContexts.SQLServerContext
{
    /// <summary>
    /// One-time code e-mailed to a user; the newest row per e-mail rate-limits new requests.
    /// </summary>
    [Table("tAppUserOTP", Schema = "dbo")]
    public class tAppUserOTP
    {
        [Key]
        public int Id { get; set; }

        public string email { get; set; }

        public string OTP { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime ExpireAt { get; set; }

        /// <summary>
        /// Whether the e-mail carrying the code was accepted for delivery.
        /// </summary>
        public bool result { get; set; }
    }
}
