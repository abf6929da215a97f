/*
 * Holds one stored text entry keyed by client type, form, function and event, with its current
 * text and an integer IsLatin flag.
 */
using System.Web;

namespace velvoVel.Models
{
    public class DynamicText
    {
        public int ID { get; set; }

        public int ClientType { get; set; }

        public string Form { get; set; }

        public string Functions { get; set; }

        public string Event { get; set; }

        public string CurrentText { get; set; }

        public int IsLatin { get; set; }
    }
}
