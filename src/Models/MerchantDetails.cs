using System;
using System.Web;
using System.Xml.Serialization;

namespace velvoVel.Models
{
    /// <summary>
    /// Merchant identity for a payment. MerchantType is free text, described as POS or ECom, and
    /// nothing here enforces that. CardAcceptorNameAndLocation may be null.
    /// </summary>
    public class MerchantDetails
    {

        /// <summary>
        /// Attribute to know if the merchant is a POS or ECom.
        /// Possible Values : POS or ECom
        /// </summary>
        public string MerchantType { get; set; }

        /// <summary>
        /// A DE 41 (card acceptor terminal identification) value uniquely identifying a card acceptor terminal at the card acceptor location.
        /// </summary>
        public string CardAcceptorTerminalIdentification { get; set; }

        /// <summary>
        /// A DE 42 (card acceptor identification code) value uniquely identifying a card acceptor within a system.
        /// </summary>
        public string CardAcceptorIdentificationCode { get; set; }

        /// <summary>
        /// Contains settings for the name and location.
        /// </summary>
        public CardAcceptorNameAndLocation CardAcceptorNameAndLocation { get; set; }
    }
}
