/*
 * Holds the collateral cross-rate percentage for going from one ISO currency code to another.
 */
using System.Web;

namespace velvoVel.Models
{
    public class Currency_CollateralCrossRate
    {
        public string ISOCurrencyFrom { get; set; }
        public string ISOCurrencyTo { get; set; }
        public decimal CollateralCrossRate_Perc { get; set; }
    }
}
