using System;
using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Extra payment data carried with a transaction. Every member starts as null, false or empty
    /// until it is set, so readers must check merchantDetails for null. POSEntry is held as text,
    /// so values such as 05 keep their leading zero.
    /// </summary>
    public class AdditionalInfo
    {
        // used for validate Payment and ProcessPayment, container for MerchantDetails obj.
        public MerchantDetails merchantDetails { get; set; }

        /// <summary>
        /// Return as part of ValidatePayment. Primary Account Number (PAN) of the issuer assigned to the card of the Cardholder.
        /// </summary>
        public string PAN { get; set; }

        /// <summary>
        /// Value used to link an AcctNo with CardStatus (Cards_Master)
        /// </summary>
        public string ProductReference { get; set; }
        /// <summary>
        /// Return as part of ValidatePayment. State to know if the transaction will be held or not
        /// </summary>
        public bool isHoldTransaction { get; set; }

        /// <summary>
        /// Return as part of ValidatePayment. Attribute used to define the lifecycle of the authorization in order to deduct the amount to the Wallet when processing the payment
        /// </summary>
        public string AuthorizationLifeCycle { get; set; }
        /// <summary>
        /// ProcessPayment. possible values :  90 | 91 | 05 | 06
        /// </summary>
        public string POSEntry { get; set; }

    }
}
