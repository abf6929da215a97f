/*
 * Holds system settings: transaction simulation intervals in minutes, alert phone and email lists
 * as single strings, a CVC validation wait, a minimum held amount, and a reset-PIN day frequency.
 */
namespace velvoVel.Models
{
    public class SysConfig
    {
        public decimal ID { get; set; }

        public short TranSimulationTimeMinutely { get; set; }

        public short MaxInwardTranSimulationTimeMinutely { get; set; }

        public string mobileNbrsToAlert { get; set; }

        public string emailsToAlert { get; set; }

        public int CVCValidationWaitMilliSec { get; set; }

        public decimal MPMinimumCardHeldAmount { get; set; }

        public int resetPINRequests_DaysFrequency { get; set; }
    }
}
