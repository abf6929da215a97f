using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Input for a card update. When unset, UserID and CardStatus read as zero and CVC reads as
    /// null.
    /// </summary>
    public class CardUpdateRequest
    {
        /// <summary>
        /// Required before calling the card update service
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// Required for updating card status - Reference Card Status Table  
        /// </summary>
        public int CardStatus { get; set; }

        /// <summary>
        /// CVC retrieved on the backofficed - Cards_CVCNumbers
        /// </summary>
        public string CVC { get; set; }
    }
}
