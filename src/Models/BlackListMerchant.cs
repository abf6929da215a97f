/*
 * Holds a merchant's TranSimID, MCC, name and user ID, plus a blacklist marker stored as a string
 * rather than a bool.
 */
using System.Web;

namespace velvoVel.Models
{
    public class BlackListMerchant
    {
    
        public long TranSimID { get; set; }
        public int MCC { get; set; }
        public string MerchantName { get; set; }
        public string isBlackListed { get; set; }
        public int UserID { get; set; }

        
    }
}
