/*
 * Identifies a transaction and user by long IDs, with a fee flag string.
 */
namespace velvoVel.Models
{
    public class ReverseFeeObj
    {
        public long transimId { get; set; }
        public long UserID { get; set; }
        public string isFeeCard { get; set; }
    }
}
