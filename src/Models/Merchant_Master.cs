/*
 * Holds a merchant's ID, name, description and wallet number as plain settable properties.
 */
using System.Web;

namespace velvoVel.Models
{
    public class Merchant_Master
    {
        public int MerchantID { get; set; }
        public string MerchantName{ get; set; }
        public string Description { get; set; }
        public string WalletNumber { get; set; }
    }
}
