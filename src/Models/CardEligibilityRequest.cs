using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Both identifiers are strings here, unlike CardUpdateRequest, where UserID is an int.
    /// </summary>
    public class CardEligibilityRequest
    {
        /// <summary>
        /// CRB Information
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// CRB Information
        /// </summary>
        public string SupplementaryID { get; set; }

    }
}
