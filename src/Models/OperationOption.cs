/*
 * Pairs an operation's numeric identifier with its type text.
 */
namespace velvoVel.Models
{
    public class OperationOption
    {
        public int OperationId { get; set; }
        public string OperationType { get; set; }
    }
}
