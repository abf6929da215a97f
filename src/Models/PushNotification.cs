/*
 * Carries one push notification: target user, device model and token, text, flag, phone number and
 * timestamp string.
 */
namespace velvoVel.Models
{
    public class PushNotification
    {
        public int UserID { get; set; }
        public string model { get; set; }
        public string token { get; set; }
        public string text { get; set; }
        public string flag { get; set; }
        public string MobileNo { get; set; }
        public string timestamp { get; set; }
    }
}
