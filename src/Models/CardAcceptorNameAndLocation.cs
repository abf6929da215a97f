using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Merchant name and location taken from a payment. Country holds the alphabetic code and
    /// CountryName its description. Any of these may be null when they are not sent.
    /// </summary>
    public class CardAcceptorNameAndLocation
    {
        /// <summary>
        /// Institution merchant name or Consumer name of consumer to whom payment is being made.
        /// </summary>
        public string InstitutionMerchantNameConsumerName { get; set; }

        /// <summary>
        /// The postal code identifying the address of the merchant
        /// </summary>
        public string Address  { get; set; }

        /// <summary>
        /// The city in which the merchant operates
        /// </summary>
        public string City   { get; set; }

        /// <summary>
        /// The state/province in which the merchant operates.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// The country in which the merchant operates, represented by the ISO 3166-2 alphabetic code.
        /// </summary>
        public string Country  { get; set; }

        /// <summary>
        /// Name of ISOCountry...
        /// </summary>
        public string CountryName { get; set; }

    }
}
