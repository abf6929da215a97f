/*
 * Holds one notification for a module: its subject, body, priority and date, plus flags for
 * showing it as a pop-up and for whether it has been read.
 */
using System;
using System.Web;

namespace velvoVel.Models
{
    public class ModuleNotification
    {
        public int id { get; set; }
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public DateTime date { get; set; }
        public Boolean isNotificationPopUp { get; set; }
        public bool isRead { get; set; }
    }
}
