/*
 * Holds a transaction ID with a fee flag kept as a string.
 */
namespace velvoVel.Models
{
    public class PushFeeObj
    {
        public int tranID { get; set; }
        public string doGetFee { get; set; }
    }
}
