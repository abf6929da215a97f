/*
 * Holds a key-value setting with a flag marking production values.
 */
using System.Web;

namespace velvoVel.Models
{
    public class Utility
    {
        public int id { get; set; }
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public bool isProduction { get; set; }
    }
}
