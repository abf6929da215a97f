/*
 * Holds the SMTP server address, the port and the sender address for outgoing mail.
 */
using System.Web;

namespace velvoVel.Models
{
   public class MailParameter
    {
        public string SMTP_IP { get; set; }
        public int SMTP_Port { get; set; }
        public string MAIL_FROM { get; set; }
    }
}
