using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Helper class holding the merchant details and commission settings, used by the web service.
    /// </summary>
    public class MerchantSO
    {
        public int MerchantID { get; set; }
        public decimal Tips { get; set; }
        public decimal Commission { get; set; }
        public decimal Rate { get; set; }
        public bool isWalletSO { get; set; }
        public decimal CommissionLimit { get; set; }
        /// <summary>
        /// The agreement and expiry dates are held as strings, so parse them before comparing or
        /// ordering them.
        /// </summary>
        public string AgreementEffectDate { get; set; }
        public string CommissionExpiryDate { get; set; }
        public string CommissionAgreementEffectDate { get; set; }
        public bool isStaticCommission { get; set; }
        public decimal PhiloDiscount { get; set; }
        public bool isPrepaid { get; set; }
        public string Name { get; set; }
    }
}
