/*
 * Holds one fee rule tying a transaction type to a merchant: percentage and flat fees, each with
 * its own minimum amount, plus a status, a creation date as text, an integer charging option and
 * an OperationOption.
 */
using System.Web;

namespace velvoVel.Models
{
    public class Merchant_TransactionFee
    {
        public int ID { get; set; }
        public int TranType_id { get; set; }
        public int MerchantID { get; set; }
        public decimal PercentageFee { get; set; }
        public decimal FlatFee { get; set; }
        public string Status { get; set; }
        public string DateCreated { get; set; }
        public decimal minAmountPercentageFee { get; set; }
        public decimal minAmountFlatFee { get; set; }
        public int isChargingOption { get; set; }
        public OperationOption OperationId { get; set; }
    }
}
