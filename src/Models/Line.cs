/*
 * Wraps one text item, and ToString returns Item unchanged, so a null Item gives null.
 */
using System.Web;

namespace velvoVel.Models
{
    public class Line
    {
        public string Item { get; set; }
        public override string ToString()
        {
            return Item;
        }
    }
}
