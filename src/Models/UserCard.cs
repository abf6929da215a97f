/*
 * Links a user to one card with its number, account numbers, passcode, expiry, status, shipment
 * status and product reference. UpdateCardStatus passes lists of these to processCard.
 */
using System.Web;

namespace velvoVel.Models
{
    public class UserCard
    {
        public int UserID { get; set; }
        public int ID { get; set; }
        public int CardID { get; set; }
        public string CardNumber { get; set; }
        public long AcctNO { get; set; }
        public string CSC_AcctNumber { get; set; }
        public string PassCode { get; set; }
        public string ExpiryDate { get; set; }
        public string Status { get; set; }
        public string shipmentStatus { get; set; }
        public string ProductReference { get; set; }
    }
}
