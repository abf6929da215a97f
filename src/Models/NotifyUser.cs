/*
 * Bundles what a notification step needs: the form and function names, the User and Transaction
 * involved, an integer flag, card, debit and payment switches, and the UserInbox notification
 * type.
 */
using System;
using System.Web;

namespace velvoVel.Models
{
    public class NotifyUser
    {
        public string Form { get; set; }
        public string functionName { get; set; }
        public User user { get; set; }
        public Transaction transaction { get; set; }
        public Int32 flag { get; set; }
        public Boolean isCard { get; set; }
        public Boolean isDebit { get; set; }
        public Boolean isPayment { get; set; }
        public velvoVel.Models.UserInbox.NotificationTypes notificationType { get; set; }
    }
}
