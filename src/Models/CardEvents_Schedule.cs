/*
 * Holds one day's card schedule as strings: two Journee values, change-PIN start and end, and a
 * weekend flag.
 */
using System.Web;

namespace velvoVel.Models
{
    public class CardEvents_Schedule
    {
       public string Day { get; set; }
       public string Journee1 { get; set; }
       public string Journee2 { get; set; }
       public string ChangePINStarting { get; set; }
       public string ChangePINEnding { get; set; }
       public bool isWeekend { get; set; }


    }
}
