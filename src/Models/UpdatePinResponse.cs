/*
 * Returns the retrieval reference with a response code and authorization code.
 */
using System.Web;

namespace velvoVel.Models
{
    public class UpdatePinResponse
    {
        public string retrievalReference { get; set; }
        public string responseCode { get; set; }
        public string authCode { get; set; }
    }
}
