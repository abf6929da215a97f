/*
 * Non-generic reply envelope that GetBalance returns: a global and a flag status code, a message,
 * and string key/value Data such as the Balance entry.
 */
using System.Collections.Generic;
using System.Web;

namespace velvoVel.Common
{
    public class Response
    {
        public int GlobalCode { get; set; }
        public int FlagCode { get; set; }
        public string Message { get; set; }
        public string Last4Digits { get; set; }
        public string Passcode { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }
}
