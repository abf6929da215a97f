/*
 * Gives the fee settings for one simulated transaction and operation: a percentage fee and a flat
 * fee, each set separately for sender and receiver.
 */
using System.Web;

namespace velvoVel.Models
{
    public class TransactionChargingOption
    {
        public int id { get; set; }
        public long transimId { get; set; }
        public int OperationId { get; set; }
        public decimal FeePercentageOnSender { get; set; }
        public decimal FeePercentageOnReceiver { get; set; }
        public decimal FlatFeeOnSender { get; set; }
        public decimal FlatFeeOnReceiver { get; set; }

    }
}
