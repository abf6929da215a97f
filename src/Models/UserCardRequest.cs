/*
 * Records one card request event for a user and card, with its creation, request and treatment
 * dates kept as strings.
 */
using System.Web;

namespace velvoVel.Models
{
    public class UserCardRequest
    {
        public int UserID { get; set; }
        public string Event { get; set; }
        public string ProductReference { get; set; }
        public int CardID { get; set; }
        public string Status { get; set; }
        public int ChannelID { get; set; }
        public string DateCreated { get; set; }
        public string DateRequested { get; set; }
        public string DateTreated { get; set; }
    }
}
