/*
 * Holds an inbox entry's flag code, global code, decimal ID and message as plain settable
 * properties.
 */
using System.Web;

namespace velvoVel.Model
{
    internal class API_Inbox
    {
        public string FlagCode { get; set; }

        public string GlobalCode
        {
            get; set;
        }
        public decimal NID { get; set; }
        public string Message { get; set; }

    }
}
