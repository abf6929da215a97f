/*
 * Request body of UpdateCardPin. A UserID of zero or an empty PIN is rejected, and an empty
 * AppVersion triggers the first-call check.
 */
using System.Web;

namespace velvoVel.Models
{
    public class UpdateCardPinRequest
    {
        public int UserID { get; set; }
        public string currentPin { get; set; }
        public string newPin { get; set; }
        public string AppVersion { get; set; }
    }
}
