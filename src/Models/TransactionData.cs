/*
 * Carries one card transaction as reported to the system. Amounts, currencies, rates, dates and
 * times are all kept as strings, so any parsing or arithmetic is left to the code that reads them.
 */
using System.Web;

namespace velvoVel.Models
{
    public class TransactionData
    {
        public string TransactionAmount { get; set; }
        public string TransactionCurrency { get; set; }
        public string SettlementAmount { get; set; }
        public string SettlementCurrency { get; set; }
        public string ConversionRate { get; set; }
        public string CardNumber { get; set; }
        public string TransactionType { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string RetrievalReferenceNo { get; set; }
        public string MessageType { get; set; }
        public string OriginalDataElements { get; set; }
        public string SystemTraceAuditNumber { get; set; }
        public string ReplacementAmountTransaction { get; set; }
        public string ReplacementAmountSettlement { get; set; }
        /// <summary>
        /// Merchant information is nested in its own object rather than flattened into string
        /// fields.
        /// </summary>
        public MerchantDetails MerchantDetails { get; set; }
        public string AccountIdentification1 { get; set; }
        /// <summary>
        /// The three booleans flag a held transaction, whether a timestamp was sent, and whether a
        /// notification should go out. Nothing in this class sets or checks them.
        /// </summary>
        public bool isHoldTransaction { get; set; }
        public string AuthorizationLifeCycle { get; set; }
        public string POSEntry { get; set; }
        public string TimeStamp { get; set; }
        public bool isSentTimeStamp { get; set; }
        public bool isNotify { get; set; }
        public string TransactionStatus { get; set; }
        public string ActionReason { get; set; }
    }
}
