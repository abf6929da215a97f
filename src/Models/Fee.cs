using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Fee for one operation, made of a percentage part and a flat part.
    /// </summary>
    public class Fee
    {
        public decimal PercentageFee { get; set; }
        public decimal FlatFee { get; set; }

        // Represents the operation type. ( Debit Key )
        public OperationOption Operation { get; set; }
    }
}
