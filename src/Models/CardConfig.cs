/*
 * Holds integer card timing settings whose units follow each name's suffix, covering reset-PIN,
 * change-PIN, PIN SMS wait and reversal windows.
 */
using System.Web;

namespace velvoVel.Models
{
    public class CardConfig
    {
        public int resetPINRequests_DaysFrequency { get; set; }
        public int changePIN_HoursFrequency { get; set; }
        public int changePIN_MinutesFrequency_OnFirstCall { get; set; }
        public int ExpectedWaitingTimeForPINSMS { get; set; }
        public int ReversalTimeFrame_Minutes { get; set; }

       

    }
}
