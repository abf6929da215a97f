/*
 * Describes a system account by number, description, decimal balance, status and a change date
 * kept as text.
 */
namespace velvoVel.Models
{
    public class SysAccount
    {
        public int id { get; set; }

        public string Description { get; set; }

        public string AccountNo { get; set; }

        public decimal Balance { get; set; }

        public string Status { get; set; }

        public string DateChanged { get; set; }

    }
}
