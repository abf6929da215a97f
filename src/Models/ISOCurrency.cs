/*
 * Holds an ISO currency's numeric ID, ISO code, description and alpha code, with its precision
 * kept as a string.
 */
using System.Web;

namespace velvoVel.Models
{
    public class ISOCurrency
    {
        public int id { get; set; }
        public string ISOCode { get; set; }
        public string Description { get; set; }
        public string Precision { get; set; }
        public string AlphaCode { get; set; }

    }
}
