/*
 * Holds one inbox entry for a user: subject, body, title and notification text, read, archive and
 * delete state, flags for payment, debit, request and merchant entries, extra data, a URL, an
 * optional image as raw bytes, a reference number and a notification type.
 */
using System;
using System.Web;

namespace velvoVel.Models
{
    public class UserInbox
    {
        /// <summary>
        /// The members take the default numbering from 0 (Marketing) to 5 (Others) in the order
        /// declared, so reordering them changes the number behind each type.
        /// </summary>
        public enum NotificationTypes { Marketing, Payment, Incentive, PersonalInformation, Paymentlimits, Others }

        public int UserID { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Title { get; set; }
        public string Notification { get; set; }
        public bool isDeleted { get; set; }
        public bool isRead { get; set; }
        public bool isViewed { get; set; }
        public bool isArchived { get; set; }
        public bool isInbox { get; set; }
        public bool isPayment { get; set; }
        public bool isDebit { get; set; }
        public bool isRequest { get; set; }
        public bool isMerchant { get; set; }
        public int Flag { get; set; }
        public string AdditionalData { get; set; }
        public string URL { get; set; }
        public string Generator { get; set; }
        public bool isNotification { get; set; }
        /// <summary>
        /// Unlike the date fields of most other models here, this one is a DateTime, not a string.
        /// </summary>
        public DateTime DateGenerated { get; set; }
        public byte[] Image { get; set; }
        public string RefNo { get; set; }
        public NotificationTypes NotificationType { get; set; }
    }
}
