/*
 * Describes a wallet user: contact and account identifiers, device token and model, app version,
 * card status and active card number, channel permissions, amount limits, email settings and
 * e-commerce frequency limits. The class stores these values only and enforces nothing.
 */
using System.Web;

namespace velvoVel.Models
{
    public class User
    {
        public int UserID { get; set; }
        public string MobileNo { get; set; }
        public int AcctNo { get; set; }
        public string WalletNumber { get; set; }
        public string FName { get; set; }
        public string LName { get; set; }
        public int isLatinText { get; set; }
        public string Token { get; set; }
        public string Model { get; set; }
        public int isMBUser { get; set; }
        public string CardStatus { get; set; }
        public string ActiveCardNumber { get; set; }
        /// <summary>
        /// Permission switches for card use. Each is a plain boolean with no link to the others in
        /// this class.
        /// </summary>
        public bool AllowATM { get; set; }
        public bool AllowOnline { get; set; }
        public bool AllowInternational { get; set; }
        public bool AllowLocal { get; set; }
        public bool AllowLimit { get; set; }
        public bool AllowPOS { get; set; }
        public string AppVersion { get; set; }
        public bool Stopped { get; set; }
        /// <summary>
        /// Decimal amounts, separate from the AllowLimit switch, which this class does not tie to
        /// LimitAmount.
        /// </summary>
        public decimal LimitAmount { get; set; }
        public decimal MaxBalanceAmount { get; set; }
        public string ProductReference { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
        public int CardID { get; set; }
        public bool IsAllowCardEmails { get; set; }
        public bool isEmailValid { get; set; }
        public bool AllowSuppCashWithdrawal { get; set; }
        /// <summary>
        /// Two pairs of e-commerce frequency limits, each pairing an occurrence count with a number
        /// of hours. One pair has FNS in its name and the other does not.
        /// </summary>
        public int ECommFrequency_Occurences { get; set; }
        public int ECommFNSFrequency_Occurences { get; set; }
        public int ECommFrequency_Hours { get; set; }
        public int ECommFNSFrequency_Hours { get; set; }
    }
}
