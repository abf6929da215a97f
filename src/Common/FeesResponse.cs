/*
 * Generic reply envelope: global and flag status codes, a message and a typed Data payload.
 */
using System.Web;

namespace velvoVel.Common
{
    public class FeesResponse<T>
    {
        public int GlobalCode { get; set; }
        public int FlagCode { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
