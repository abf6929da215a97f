/*
 * Holds an ISO country's description with its two- and three-letter alphabetic codes.
 */
using System.Web;

namespace velvoVel.Models
{
    public class ISOCountry
    {
        public string description { get; set; }
        public string _2DAlphaCode { get; set; }
        public string _3DAlphaCode { get; set; }
    }
}
