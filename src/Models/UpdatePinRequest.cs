/*
 * Carries a PIN change for one card, with an institution number and a retrieval reference.
 */
using System.Web;

namespace velvoVel.Models
{
    public class UpdatePinRequest
    {
        public string institutionNumber { get; set; }
        public string cardNumber { get; set; }
        public string currentPin { get; set; }
        public string newPin { get; set; }
        public string retrievalReference { get; set; }
    }
}
