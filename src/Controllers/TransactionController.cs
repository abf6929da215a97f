/*
 * Turns card-network messages into wallet activity through three HTTP endpoints: push a card
 * transaction, reverse an earlier one, and return a mini statement. Each endpoint reads the
 * "Session" header, gives it to the shared TransactionRepository and to a new UserRepository,
 * finds the user by card number and account identification, then runs a chain of nested checks in
 * which each failed check sets its own FlagCode with GlobalCode 1. Pushing builds a Transaction
 * from cached currency, cross-rate, country and merchant data, tests it against card settings,
 * payer limits, fees and balance, and records it as approved or rejected. Reversing finds the
 * original by its data elements and passes recalculated amounts to the repository. Each endpoint
 * catches its own exceptions, logs them and returns a generic error response.
 */
using velvoVel.Common;
using velvoVel.Models;
using velvoVel.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Http;

namespace velvoVel.Controllers
{
    /// <summary>
    /// Web API controller whose three actions share one TransactionRepository. Each action follows
    /// the same outline: log START, check the Session header, run nested validation, write the
    /// result into a Response, log END. FlagCode values are chosen separately in each action, so
    /// one number can mean different things in different actions. For example, 5 is "user not
    /// found" in PushTransaction but "Reversed" in ReverseTransaction. Callers must read GlobalCode
    /// (0 success, 1 error) together with FlagCode.
    /// </summary>
    public class TransactionController : ApiController
    {
        /// <summary>
        /// Created once per controller instance. Its Session property is overwritten by whichever
        /// action runs, so every action must set it from the request header before any repository
        /// call. Web API's default activator creates one controller per request, which keeps that
        /// Session from leaking between requests.
        /// </summary>
        TransactionRepository transactionRepository;
        /// <summary>
        /// The parameterless constructor lets Web API's default activator build the controller
        /// without any dependency registration.
        /// </summary>
        public TransactionController()
        {
            // The repository is created here rather than injected, so it starts with no Session.
            // Each action assigns the Session after it reads the header.
            transactionRepository = new TransactionRepository();
        }

        /// <summary>
        /// Handles one card authorization message. It checks the header, the required fields and
        /// the cached reference data, resolves the merchant country, loads the user and requires an
        /// ACTIVE card. It then resolves both currencies and the collateral cross rate, builds the
        /// Transaction, and either records a network-side "REJECTED"/"A57" outcome as given or
        /// applies card rules, payer limits, fees and a balance check. Every outcome except the
        /// early input and reference-data failures writes a rejected or approved Transaction
        /// through transactionRepository.PushTransaction.
        /// </summary>
        [HttpPost]
        [Route("PushTransaction")]
        public Response PushTransaction(TransactionData transactionData)
        {
            // Declared outside the try so the catch block and the final log can use them. Session
            // stays "" and user stays null until the header is read and the user is found. Because
            // of this, the START log and any early failure are logged with an empty session and
            // user id 0.
            string Session = "";
            User user = null;
            Response response = null;
            // Declared outside the try so the END log can report it. It stays 0 on every path
            // except the one that computes fees after the payer-limit check passes.
            decimal senderFeesSum = 0;
            NotifyUser notifyUser = null;
            // Decides whether the override block after the main validation runs. It is set to
            // false only when the network reports REJECTED with reason "A57". Every other path
            // sets it to true, so the override block is skipped there.
            bool sendOverriddenError = true;

            try
            {
                // This runs before the header is read, so the log entry always carries an empty
                // session and user id 0. The whole request body is serialized into it.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "PushTransaction", "START", new string[] { "TransactionData", Global.getInstance().serializeToJSON(transactionData) });

                response = new Response();

                // A missing Session header skips all other work and returns FlagCode 2.
                if (Request.Headers.Contains("Session"))
                {
                    // Header values can repeat. Only the first "Session" value is used, and it is
                    // pushed into the repository before any repository call below.
                    Session = Request.Headers.GetValues("Session").First();
                    transactionRepository.Session = Session;

                    // Ten string fields must be non-empty before anything else runs; any one
                    // missing gives FlagCode 3. MerchantDetails, AccountIdentification1,
                    // MessageType, SystemTraceAuditNumber, TransactionStatus and ActionReason are
                    // not required here. The code below checks MerchantDetails for null and treats
                    // the others as optional.
                    if (!String.IsNullOrEmpty(transactionData.CardNumber) && !String.IsNullOrEmpty(transactionData.ConversionRate) && !String.IsNullOrEmpty(transactionData.SettlementAmount) && !String.IsNullOrEmpty(transactionData.SettlementCurrency)
                        && !String.IsNullOrEmpty(transactionData.TransactionAmount) && !String.IsNullOrEmpty(transactionData.TransactionCurrency)
                        && !String.IsNullOrEmpty(transactionData.TransactionType) && !String.IsNullOrEmpty(transactionData.RetrievalReferenceNo) && !String.IsNullOrEmpty(transactionData.TransactionDate) && !String.IsNullOrEmpty(transactionData.TransactionTime))
                    {
                        // The cache returns an object, and the explicit cast would throw
                        // InvalidCastException if a different type were stored under this key.
                        // That exception lands in the catch with FlagCode 1. A missing or empty
                        // currency list gives FlagCode 4.
                        List<ISOCurrency> isoCurrencies = (List<ISOCurrency>)Global.getInstance().GetDataFromCache("ISOCurrencies");
                        if (isoCurrencies != null && isoCurrencies.Count > 0)
                        {
                            // Cross-rate entries come from the same cache. A null or empty list
                            // ends the request with FlagCode 86 before the user is looked up.
                            List<Currency_CollateralCrossRate> collateralCrossRates = (List<Currency_CollateralCrossRate>)Global.getInstance().GetDataFromCache("CollateralCrossRatePercentages");
                            if (collateralCrossRates != null && collateralCrossRates.Count > 0)
                            {
                                // A null or empty country list gives FlagCode 184. The list is
                                // needed to turn the merchant's two-letter code into a name.
                                List<ISOCountry> isoCountries = (List<ISOCountry>)Global.getInstance().GetDataFromCache("ISOCountries");
                                if (isoCountries != null && isoCountries.Count > 0)
                                {
                                    ISOCountry isoCountry = null;
                                    // When the merchant country is present, it is matched
                                    // case-sensitively against _2DAlphaCode, and Find returns null
                                    // if nothing matches. When merchant details or the country are
                                    // missing, a placeholder country with description "unknown"
                                    // lets the request continue rather than fail.
                                    if (transactionData.MerchantDetails != null && transactionData.MerchantDetails.CardAcceptorNameAndLocation != null && !String.IsNullOrEmpty(transactionData.MerchantDetails.CardAcceptorNameAndLocation.Country))
                                    {
                                        isoCountry = isoCountries.Find(c => c._2DAlphaCode.Equals(transactionData.MerchantDetails.CardAcceptorNameAndLocation.Country));
                                    }
                                    else
                                    {
                                        isoCountry = new ISOCountry();
                                        isoCountry.description = "unknown";
                                    }

                                    // Reached with a null country only when a country code was
                                    // sent but not found in the cache, or with a cached entry
                                    // whose description is empty. Both give FlagCode 185.
                                    if (isoCountry != null && !String.IsNullOrEmpty(isoCountry.description))
                                    {
                                        if (transactionData.MerchantDetails != null && transactionData.MerchantDetails.CardAcceptorNameAndLocation != null && !String.IsNullOrEmpty(transactionData.MerchantDetails.CardAcceptorNameAndLocation.Country))
                                        {
                                            // The resolved name is written back into the request
                                            // object. That object is later passed to the
                                            // repository and to every NotifyUser call, so they see
                                            // the readable country name. The placeholder "unknown"
                                            // is never written back because this branch needs a
                                            // real country code.
                                            transactionData.MerchantDetails.CardAcceptorNameAndLocation.CountryName = isoCountry.description;
                                        }

                                        // A new UserRepository is created for each request and
                                        // given the same session so that its calls are tied to
                                        // this request's session.
                                        UserRepository userRepository = new UserRepository();
                                        userRepository.Session = Session;
                                        // Looks up the user by card number plus the optional
                                        // account identification. The third argument is true here,
                                        // while ReverseTransaction passes false for the same call.
                                        user = userRepository.GetUser(transactionData.CardNumber, transactionData.AccountIdentification1, true);
                                        // A user without a wallet number or card status is treated
                                        // the same as a missing user: FlagCode 5, with no
                                        // notification because there may be no user to notify.
                                        if (user != null && !String.IsNullOrEmpty(user.WalletNumber) && !String.IsNullOrEmpty(user.CardStatus))
                                        {
                                            // The status match ignores case. Any status other than
                                            // ACTIVE falls to the PENDING, no-active-card and
                                            // generic inactive branches further down.
                                            if (user.CardStatus.ToUpper().Equals("ACTIVE"))
                                            {
                                                // Both currencies are matched on ISOCode against the
                                                // raw request codes. FirstOrDefault returns null for
                                                // an unknown code, which leads to FlagCode 6. This
                                                // check also requires a non-empty Description,
                                                // unlike ReverseTransaction, which requires
                                                // AlphaCode.
                                                ISOCurrency settlementCurrency = isoCurrencies.FirstOrDefault(c => c.ISOCode.Equals(transactionData.SettlementCurrency));
                                                ISOCurrency transactionCurrency = isoCurrencies.FirstOrDefault(c => c.ISOCode.Equals(transactionData.TransactionCurrency));

                                                if (settlementCurrency != null && transactionCurrency != null && !String.IsNullOrEmpty(settlementCurrency.Description) && !String.IsNullOrEmpty(transactionCurrency.Description))
                                                {
                                                    // The pair is directional, from transaction currency
                                                    // to settlement currency, and the first matching
                                                    // entry wins. A same-currency transaction still
                                                    // needs an entry from that currency to itself, or
                                                    // the request fails with FlagCode 87.
                                                    Predicate<Currency_CollateralCrossRate> crossRatePredicate = new Predicate<Currency_CollateralCrossRate>(c => c.ISOCurrencyFrom.Equals(transactionCurrency.ISOCode) && c.ISOCurrencyTo.Equals(settlementCurrency.ISOCode));
                                                    Currency_CollateralCrossRate crossRate = collateralCrossRates.Find(crossRatePredicate);
                                                    if (crossRate != null && !String.IsNullOrEmpty(crossRate.ISOCurrencyFrom))
                                                    {
                                                        // The cached merchant is the counterparty for every
                                                        // card transaction built below. It must exist with a
                                                        // positive MerchantID, otherwise FlagCode 64.
                                                        Merchant_Master cscMerchant = (Merchant_Master)Global.getInstance().GetDataFromCache("CSCMerchant");
                                                        if (cscMerchant != null && cscMerchant.MerchantID > 0)
                                                        {
                                                            // Layout: two-digit year, month, day, hour, minute,
                                                            // second and three millisecond digits (15
                                                            // characters), followed by GenRandomSerialNum(3).
                                                            // The result is later parsed with Int64.Parse, so it
                                                            // must stay all digits and within long range.
                                                            // Substring(12, 6) later reads the three millisecond
                                                            // digits plus the first three serial characters, so
                                                            // the full id must be at least 18 characters.
                                                            string TranSimID = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3);

                                                            string conversionRate = transactionData.ConversionRate;
                                                            // The first character of the conversion rate gives
                                                            // the number of decimal places for the remaining
                                                            // digits. For example, "61234567" gives
                                                            // conversionDecimal 6 and passes "1234567" to
                                                            // FormatAmountFromISO. A non-digit first character
                                                            // makes Int32.Parse throw, which ends in the catch
                                                            // with FlagCode 1.
                                                            int conversionDecimal = Int32.Parse(conversionRate.Substring(0, 1));

                                                            // Only an 8-character rate (one decimal-count digit
                                                            // plus seven digits) is accepted. Any other length
                                                            // goes to ErrorInDataParsing with FlagCode 7, and
                                                            // the Transaction is never built.
                                                            if (conversionRate.Length == 8)
                                                            {
                                                                // When both currencies share an AlphaCode, the
                                                                // transaction amount is used with the transaction
                                                                // currency's precision. Otherwise the settlement
                                                                // amount is used with the settlement currency's
                                                                // precision. Both precisions are stored as strings
                                                                // and parsed here, so a non-numeric precision throws
                                                                // into the catch.
                                                                decimal trAmountEquivalence = settlementCurrency.AlphaCode.Equals(transactionCurrency.AlphaCode) ? Global.getInstance().FormatAmountFromISO(transactionData.TransactionAmount, Int32.Parse(transactionCurrency.Precision), 12) : Global.getInstance().FormatAmountFromISO(transactionData.SettlementAmount, Int32.Parse(settlementCurrency.Precision), 12);
                                                                // The wallet amount is cut by the collateral
                                                                // percentage and rounded to two places. For example,
                                                                // a 5 percent entry in decimal arithmetic turns
                                                                // 200.00 into 190.00. Math.Round on a decimal rounds
                                                                // halves to even by default, so 10.005 becomes 10.00
                                                                // and 10.015 becomes 10.02.
                                                                trAmountEquivalence = Math.Round(trAmountEquivalence * (1 - (crossRate.CollateralCrossRate_Perc / 100)), 2);

                                                                // Debit and credit both carry the
                                                                // collateral-adjusted amount in the settlement
                                                                // currency, while Amount keeps the raw
                                                                // transaction-currency figure. For C_MoneySend,
                                                                // C_WalletToCashAdvance, C_WalletToCashATM,
                                                                // C_WalletToMerchantOnline and
                                                                // C_WalletToMerchantPOS, the user is the sender and
                                                                // the cached merchant the receiver. Any other type
                                                                // swaps them, so the user is credited. Status starts
                                                                // as APPROVED and is overwritten on every rejection
                                                                // path. AuthenticationCode is built by concatenating
                                                                // message type, trace number, date and time.
                                                                Transaction transaction = new Transaction()
                                                                {
                                                                    Amount = Global.getInstance().FormatAmountFromISO(transactionData.TransactionAmount, Int32.Parse(transactionCurrency.Precision), 12),
                                                                    CrAmount = trAmountEquivalence,
                                                                    CrCurrency = settlementCurrency.AlphaCode,
                                                                    CrCharge = 0,
                                                                    CrossRate = Global.getInstance().FormatAmountFromISO(transactionData.ConversionRate.Substring(1), conversionDecimal, 0),
                                                                    Currency = transactionCurrency.AlphaCode,
                                                                    DrAmount = trAmountEquivalence,
                                                                    DrCurrency = settlementCurrency.AlphaCode,
                                                                    DrCharge = 0,
                                                                    MerchantUserID = 0,
                                                                    ReceiverAccount = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? cscMerchant.WalletNumber : user.WalletNumber,
                                                                    ReceiverID = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? cscMerchant.MerchantID : user.UserID,
                                                                    ReceiverName = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? cscMerchant.MerchantName : user.FName + " " + user.LName,
                                                                    ReceiverPhone = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? "" : user.MobileNo,
                                                                    SenderAccount = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? user.WalletNumber : cscMerchant.WalletNumber,
                                                                    SenderID = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? user.UserID : cscMerchant.MerchantID,
                                                                    SenderName = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? user.FName + " " + user.LName : cscMerchant.MerchantName,
                                                                    SenderPhone = transactionData.TransactionType.Equals("C_MoneySend") || transactionData.TransactionType.Equals("C_WalletToCashAdvance") || transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToMerchantOnline") || transactionData.TransactionType.Equals("C_WalletToMerchantPOS") ? user.MobileNo : "",
                                                                    Tips = 0,
                                                                    TranSimID = Int64.Parse(TranSimID),
                                                                    Type = transactionData.TransactionType,
                                                                    Status = "APPROVED",
                                                                    AuthenticationCode = transactionData.MessageType + transactionData.SystemTraceAuditNumber + transactionData.TransactionDate + transactionData.TransactionTime,
                                                                    ReferenceNo = transactionData.RetrievalReferenceNo,
                                                                    ErrCode = 0,
                                                                    Rate = 0,
                                                                    ChannelID = 7,
                                                                    Comments = "",
                                                                    ErrDesc = "",
                                                                    ID = 0,
                                                                    isReconciled = 0,
                                                                    ReasonForTransfer = "",
                                                                    ReceiverBankID = "",
                                                                    ReceiverLocation = "",
                                                                    SenderBankID = "",
                                                                    SenderLocation = ""
                                                                };

                                                                // A network-side rejection with action reason
                                                                // exactly "A57" skips all card-rule, limit, fee and
                                                                // balance checks. The transaction is instead
                                                                // recorded as sent, in the override block below. The
                                                                // status comparison trims and ignores case, but the
                                                                // reason comparison is exact.
                                                                if (!String.IsNullOrEmpty(transactionData.TransactionStatus) && !String.IsNullOrEmpty(transactionData.ActionReason) && transactionData.TransactionStatus.Trim().ToUpper().Equals("REJECTED") && transactionData.ActionReason.Equals("A57"))
                                                                {
                                                                    sendOverriddenError = false;
                                                                }
                                                                else
                                                                {
                                                                    // Checks run in a fixed order and the first failure
                                                                    // wins. A stopped card is reported ahead of a limit
                                                                    // breach, and a limit breach ahead of any per-type
                                                                    // permission. C_MoneySend and unlisted types have no
                                                                    // type-specific permission check.
                                                                    sendOverriddenError = true;
                                                                    string returnedError = "";
                                                                    if (user.Stopped)
                                                                    {
                                                                        returnedError = "Card is stopped";
                                                                    }
                                                                    else if ((user.AllowLimit && transaction.DrAmount > user.LimitAmount && user.AppVersion.CompareVersionTo("4.30.27") <= 0) || (transaction.DrAmount > user.LimitAmount && user.AppVersion.CompareVersionTo("4.30.27") > 0 && user.LimitAmount > 0))
                                                                    {
                                                                        // Reached in two cases. When
                                                                        // CompareVersionTo("4.30.27") returns zero or less,
                                                                        // the card needs AllowLimit set and DrAmount above
                                                                        // LimitAmount. For later versions AllowLimit is
                                                                        // ignored, and any positive LimitAmount acts as a
                                                                        // cap. For example, on a later version with
                                                                        // LimitAmount 50, a DrAmount of 50.01 fails, while
                                                                        // LimitAmount 0 lets any amount pass to the next
                                                                        // checks.
                                                                        returnedError = "Card limit amount exceeded";
                                                                    }
                                                                    else if (transactionData.TransactionType.Equals("C_WalletToCashATM") || transactionData.TransactionType.Equals("C_WalletToCashAdvance"))
                                                                    {
                                                                        // ATM and cash-advance types share the AllowATM
                                                                        // switch.
                                                                        if (!user.AllowATM)
                                                                        {
                                                                            // The supplementary wording is chosen only when
                                                                            // isMBUser equals 2 and AllowSuppCashWithdrawal is
                                                                            // false. Otherwise the generic message is used, and
                                                                            // the two messages map to different flag codes
                                                                            // below.
                                                                            returnedError = user.isMBUser == 2 && !user.AllowSuppCashWithdrawal ? "Cash Withdrawal not allowed-Supplementary" : "Cash Withdrawal not allowed";
                                                                        }
                                                                    }
                                                                    else if (transactionData.TransactionType.Equals("C_WalletToMerchantOnline"))
                                                                    {
                                                                        // Online merchant payments depend only on
                                                                        // AllowOnline. Unlike POS, there is no app-version
                                                                        // split.
                                                                        if (!user.AllowOnline)
                                                                        {
                                                                            returnedError = "Online payments not allowed";
                                                                        }
                                                                    }
                                                                    else if (transactionData.TransactionType.Equals("C_WalletToMerchantPOS"))
                                                                    {
                                                                        // Cards whose app version compares at or below
                                                                        // 4.20.55 use the older split between international
                                                                        // and local permissions. Later versions use the
                                                                        // single AllowPOS switch.
                                                                        if (user.AppVersion.CompareVersionTo("4.20.55") <= 0)
                                                                        {
                                                                            // The null-conditional chain turns missing merchant
                                                                            // details into a null country, which never equals
                                                                            // "CY". A POS payment with no merchant country is
                                                                            // therefore treated as international.
                                                                            if (!user.AllowInternational && !"CY".Equals(transactionData.MerchantDetails?.CardAcceptorNameAndLocation?.Country?.ToUpper()))
                                                                            {
                                                                                returnedError = "International POS transactions not allowed";
                                                                            }
                                                                            // The two conditions cannot both hold, since one
                                                                            // needs the country to equal "CY" and the other
                                                                            // needs it not to. The empty-error guard keeps this
                                                                            // check from overwriting an earlier message if that
                                                                            // ever changes.
                                                                            if (String.IsNullOrEmpty(returnedError) && !user.AllowLocal && "CY".Equals(transactionData.MerchantDetails?.CardAcceptorNameAndLocation?.Country?.ToUpper()))
                                                                            {
                                                                                returnedError = "Local POS transactions not allowed";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // For later app versions, AllowInternational and
                                                                            // AllowLocal are not consulted for POS at all.
                                                                            if (!user.AllowPOS)
                                                                            {
                                                                                returnedError = "POS payments not allowed";
                                                                            }
                                                                        }
                                                                    }

                                                                    if (String.IsNullOrEmpty(returnedError))
                                                                    {
                                                                        // The payer-limit check receives merchant country,
                                                                        // merchant type and merchant name. Each becomes ""
                                                                        // when the request lacks it, so CheckPayerLimit must
                                                                        // accept empty strings.
                                                                        string countryID = "";
                                                                        if (transactionData.MerchantDetails != null && transactionData.MerchantDetails.CardAcceptorNameAndLocation != null && !String.IsNullOrEmpty(transactionData.MerchantDetails.CardAcceptorNameAndLocation.Country))
                                                                        {
                                                                            countryID = transactionData.MerchantDetails.CardAcceptorNameAndLocation.Country;
                                                                        }
                                                                        string merchantGroupID = "";
                                                                        if (transactionData.MerchantDetails != null && !String.IsNullOrEmpty(transactionData.MerchantDetails.MerchantType))
                                                                        {
                                                                            merchantGroupID = transactionData.MerchantDetails.MerchantType;
                                                                        }
                                                                        // The merchant name is "" when merchant details, the
                                                                        // name-and-location block or the name itself is
                                                                        // missing. The same value is later passed to
                                                                        // ValidateCashouts for online payments.
                                                                        string extMerchantName = transactionData.MerchantDetails != null && transactionData.MerchantDetails.CardAcceptorNameAndLocation != null ? (String.IsNullOrEmpty(transactionData.MerchantDetails.CardAcceptorNameAndLocation.InstitutionMerchantNameConsumerName) ? "" : transactionData.MerchantDetails.CardAcceptorNameAndLocation.InstitutionMerchantNameConsumerName) : "";
                                                                        // The repository returns "LIMITOK" (matched without
                                                                        // regard to case) to pass, or a reason string that
                                                                        // the switch in the else branch maps to a
                                                                        // notification. A null result also falls into that
                                                                        // else branch and hits the default case.
                                                                        string checkPayerLimitResult = userRepository.CheckPayerLimit(user.UserID, transaction.DrAmount, transaction.Type, countryID, merchantGroupID, user.CardID, extMerchantName);
                                                                        if (checkPayerLimitResult != null && checkPayerLimitResult.ToUpper().Equals("LIMITOK"))
                                                                        {
                                                                            // The balance comes back as one string with two
                                                                            // parts joined by "!#!". The first part is parsed as
                                                                            // current balance and the second as available
                                                                            // balance.
                                                                            string UserBalance = userRepository.getUserBalance(user.UserID);
                                                                            if (!String.IsNullOrEmpty(UserBalance) && UserBalance.Contains("!#!"))
                                                                            {
                                                                                // The Contains check above guarantees at least two
                                                                                // parts, so indexes 0 and 1 exist. Further parts are
                                                                                // ignored.
                                                                                string[] Balances = UserBalance.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                                                                decimal currBalance;
                                                                                // TryParse uses the current culture, so the balance
                                                                                // text must use that culture's decimal separator. If
                                                                                // either part fails to parse, the result is
                                                                                // ErrorInGetUserBalance with FlagCode 32.
                                                                                bool isDecimal = decimal.TryParse(Balances[0], out currBalance);
                                                                                decimal availBalance;
                                                                                bool isDecimal1 = decimal.TryParse(Balances[1], out availBalance);
                                                                                if (isDecimal && isDecimal1)
                                                                                {
                                                                                    // Fees are looked up by calling another controller's
                                                                                    // action as a plain method, passing type, receiver,
                                                                                    // the raw amount and both equivalent amounts under
                                                                                    // the "CardPayment" context.
                                                                                    FeesController feesController = new FeesController();
                                                                                    // ReceiverID is turned into a string and back into
                                                                                    // an int. A receiver id beyond int range throws
                                                                                    // OverflowException, which reaches the catch with
                                                                                    // FlagCode 1.
                                                                                    FeesResponse<List<Fee>> feeResponse = feesController.GetFee(0, transaction.Type, Int32.Parse(transaction.ReceiverID.ToString()), transaction.Amount, transaction.DrAmount, transaction.CrAmount, "CardPayment");
                                                                                    // A missing fee response or a non-zero GlobalCode
                                                                                    // stops the payment with CouldntGetFees and FlagCode
                                                                                    // 134.
                                                                                    if (feeResponse != null && feeResponse.GlobalCode == 0)
                                                                                    {
                                                                                        // Reset before summing so the END log shows only
                                                                                        // this request's fees.
                                                                                        senderFeesSum = 0;
                                                                                        if (feeResponse.Data != null)
                                                                                        {
                                                                                            // Only fees whose operation type, trimmed and
                                                                                            // upper-cased, is SENDER are charged to the user
                                                                                            // here. Fees for other operation types are ignored
                                                                                            // by the balance check.
                                                                                            Predicate<Fee> feeAmountPredicate = new Predicate<Fee>(f => f.Operation != null && !String.IsNullOrEmpty(f.Operation.OperationType) && f.Operation.OperationType.ToUpper().Trim().Equals("SENDER"));
                                                                                            List<Fee> feeAmounts = feeResponse.Data.FindAll(feeAmountPredicate);
                                                                                            if (feeAmounts != null)
                                                                                            {
                                                                                                foreach (Fee f in feeAmounts)
                                                                                                {
                                                                                                    // Each fee is rounded on its own before summing. For
                                                                                                    // example, DrAmount 97.50 with 1 percent plus a 0.30
                                                                                                    // flat fee gives 0.975 + 0.30 = 1.275, and
                                                                                                    // half-to-even rounding makes that 1.28.
                                                                                                    senderFeesSum += Math.Round(((transaction.DrAmount * f.PercentageFee / 100) + f.FlatFee), 2);
                                                                                                }
                                                                                            }
                                                                                        }

                                                                                        // Current and available balances are added together
                                                                                        // before comparing with amount plus fees. For
                                                                                        // example, 50 + 40 = 90 covers 85.00 + 1.28 = 86.28,
                                                                                        // so the payment is approved. With 45 available
                                                                                        // instead of 40 the margin only grows, while a
                                                                                        // current balance of 40 (80 in total) would fail.
                                                                                        bool hasSufficientBalance = (currBalance + availBalance) >= (transaction.DrAmount + senderFeesSum);
                                                                                        if (hasSufficientBalance)
                                                                                        {
                                                                                            // The approved transaction is written with the
                                                                                            // parsed current balance. Every rejection path below
                                                                                            // writes with 0.
                                                                                            string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, currBalance, user, transactionData);
                                                                                            // Success is detected by the substring "success"
                                                                                            // anywhere in the result. The first "!#!" segment
                                                                                            // must then be the numeric transaction id, or
                                                                                            // Int32.Parse throws into the catch.
                                                                                            if (!String.IsNullOrEmpty(pushTransactionResult) && pushTransactionResult.Contains("success"))
                                                                                            {
                                                                                                string[] trContent = pushTransactionResult.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                                                                                // The new transaction id is handed to PushFee so
                                                                                                // fees are charged against it.
                                                                                                PushFeeObj pushFeeObj = new PushFeeObj()
                                                                                                {
                                                                                                    doGetFee = "true",
                                                                                                    tranID = Int32.Parse(trContent[0])
                                                                                                };

                                                                                                // This notification object is not sent from here. It
                                                                                                // is serialized into the response as notifyUserObj,
                                                                                                // and the function name and flag filled in by the
                                                                                                // switch below are part of that payload.
                                                                                                notifyUser = new NotifyUser()
                                                                                                {
                                                                                                    Form = "PushCardTransaction",
                                                                                                    functionName = "",
                                                                                                    user = user,
                                                                                                    transaction = transaction,
                                                                                                    flag = 0,
                                                                                                    isCard = true,
                                                                                                    isDebit = true,
                                                                                                    isPayment = true,
                                                                                                    notificationType = UserInbox.NotificationTypes.Payment
                                                                                                };
                                                                                                // Runs after the transaction is recorded, because
                                                                                                // PushFee needs the id the repository returned.
                                                                                                Global.getInstance().PushFee(pushFeeObj);
                                                                                                // This switch uses exact-case type names. An
                                                                                                // unlisted type keeps functionName "" and flag 0 in
                                                                                                // the returned notification object.
                                                                                                switch (transactionData.TransactionType)
                                                                                                {
                                                                                                    case "C_WalletToCashATM":
                                                                                                        notifyUser.functionName = "CardATMWithdrawalApproved";
                                                                                                        notifyUser.flag = 0;
                                                                                                        break;
                                                                                                    case "C_WalletToCashAdvance":
                                                                                                        notifyUser.functionName = "CardCashAdvanceApproved";
                                                                                                        notifyUser.flag = 0;
                                                                                                        break;
                                                                                                    case "C_WalletToMerchantOnline":
                                                                                                        notifyUser.functionName = "CardMerchantOnlineApproved";
                                                                                                        // The flag becomes 43 only when the debit is above
                                                                                                        // 1. For example, 1.00 gives 0 and 1.01 gives 43.
                                                                                                        // The same rule is used for POS and money-send
                                                                                                        // payments, while cash types always use 0.
                                                                                                        notifyUser.flag = transaction.DrAmount > 1 ? 43 : 0;
                                                                                                        break;
                                                                                                    case "C_WalletToMerchantPOS":
                                                                                                        notifyUser.functionName = "CardPOSApproved";
                                                                                                        notifyUser.flag = transaction.DrAmount > 1 ? 43 : 0;
                                                                                                        break;
                                                                                                    case "C_MoneySend":
                                                                                                        notifyUser.functionName = "MoneySendApproved";
                                                                                                        notifyUser.flag = transaction.DrAmount > 1 ? 43 : 0;
                                                                                                        break;
                                                                                                    default:
                                                                                                        break;
                                                                                                }

                                                                                                // This comparison lower-cases and trims the type,
                                                                                                // unlike the switch above. Only the online merchant
                                                                                                // type passes the merchant name; ATM and cash
                                                                                                // advance pass "".
                                                                                                if (transactionData.TransactionType.ToLower().Trim().Equals("c_wallettomerchantonline") || transactionData.TransactionType.ToLower().Trim().Equals("c_wallettocashatm") || transactionData.TransactionType.ToLower().Trim().Equals("c_wallettocashadvance"))
                                                                                                {
                                                                                                    Global.getInstance().ValidateCashouts(user.UserID, transactionData.TransactionType.ToLower().Trim().Equals("c_wallettomerchantonline") ? extMerchantName : "", transactionData.TransactionType);
                                                                                                }

                                                                                                response.Message = "Pushed";
                                                                                                response.FlagCode = 1;
                                                                                                response.GlobalCode = 0;
                                                                                                Dictionary<string, string> data = new Dictionary<string, string>();
                                                                                                // The short id is 6 characters starting at index 12:
                                                                                                // the millisecond digits plus the first three serial
                                                                                                // characters. The full id is returned next to it.
                                                                                                data.Add("TranSimID", TranSimID.Substring(12, 6));
                                                                                                data.Add("TranSimIDFull", TranSimID);
                                                                                                data.Add("notifyUserObj", Global.getInstance().serializeToJSON(notifyUser));
                                                                                                response.Data = data;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // The repository write did not report success, so
                                                                                                // nothing was recorded as approved and no fee was
                                                                                                // pushed. The response carries FlagCode 8 and no
                                                                                                // TranSimID.
                                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "ErrorInExecution", user, transaction, transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? 43 : 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                                response.Message = "An error has occurred";
                                                                                                response.FlagCode = 8;
                                                                                                response.GlobalCode = 1;
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // The rejection is still recorded, with ErrCode 31
                                                                                            // and the raw balance string in ErrDesc, before
                                                                                            // notifying with flag 16. The caller receives the
                                                                                            // full TranSimID to match this record.
                                                                                            transaction.Status = "REJECTED";
                                                                                            transaction.ErrCode = 31;
                                                                                            transaction.ErrDesc = "Insufficient Funds: " + UserBalance;
                                                                                            string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, 0, user, transactionData);
                                                                                            Global.getInstance().NotifyUser(Session, "PushCardTransaction", "InsufficientFunds", user, transaction, 16, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);

                                                                                            response.Message = "An error has occurred";
                                                                                            response.FlagCode = 31;
                                                                                            response.GlobalCode = 1;
                                                                                            Dictionary<string, string> data = new Dictionary<string, string>();
                                                                                            data.Add("TranSimID", TranSimID);
                                                                                            response.Data = data;
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // This branch sends a notification and returns
                                                                                        // FlagCode 134 but does not call PushTransaction.
                                                                                        // Unlike the balance and limit rejections, no
                                                                                        // rejected transaction is stored.
                                                                                        Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CouldntGetFees", user, transaction, transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? 43 : 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                        response.Message = "An error has occurred";
                                                                                        response.FlagCode = 134;
                                                                                        response.GlobalCode = 1;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // The balance string had the separator, but one of
                                                                                    // its two parts was not a decimal. The transaction
                                                                                    // is recorded as rejected with ErrCode 32 and the
                                                                                    // raw string.
                                                                                    transaction.Status = "REJECTED";
                                                                                    transaction.ErrCode = 32;
                                                                                    transaction.ErrDesc = UserBalance;
                                                                                    string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, 0, user, transactionData);
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "ErrorInGetUserBalance", user, transaction, transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? 43 : 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);

                                                                                    response.Message = "An error has occurred";
                                                                                    response.FlagCode = 32;
                                                                                    response.GlobalCode = 1;
                                                                                    Dictionary<string, string> data = new Dictionary<string, string>();
                                                                                    data.Add("TranSimID", TranSimID);
                                                                                    response.Data = data;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // The balance call returned nothing or a string
                                                                                // without "!#!". The handling matches the
                                                                                // parse-failure branch, including ErrCode and
                                                                                // FlagCode 32.
                                                                                transaction.Status = "REJECTED";
                                                                                transaction.ErrCode = 32;
                                                                                transaction.ErrDesc = UserBalance;
                                                                                string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, 0, user, transactionData);
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "ErrorInGetUserBalance", user, transaction, transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? 43 : 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);

                                                                                response.Message = "An error has occurred";
                                                                                response.FlagCode = 32;
                                                                                response.GlobalCode = 1;
                                                                                Dictionary<string, string> data = new Dictionary<string, string>();
                                                                                data.Add("TranSimID", TranSimID);
                                                                                response.Data = data;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Known reason strings get their own notification
                                                                            // and fixed flag. Any other reason, including a null
                                                                            // result, goes to LimitIssue, which also receives
                                                                            // the reason text and the currency list.
                                                                            switch (checkPayerLimitResult)
                                                                            {
                                                                                case "CountryNotAllowed":
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CountryNotAllowed", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                    break;
                                                                                case "UserMerchantBlacklisted":
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "UserMerchantBlacklisted", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                    break;
                                                                                case "MerchantBlacklisted":
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "MerchantBlacklisted", user, transaction, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                    break;
                                                                                case "MCCBlacklisted":
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "MCCBlacklisted", user, transaction, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                    break;
                                                                                case "ECommFrequency":
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "ECommFrequency", user, transaction, 48, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                    break;
                                                                                case "ECommFNSFrequency":
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "ECommFNSFrequency", user, transaction, 48, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                    break;
                                                                                default:
                                                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "LimitIssue", user, transaction, transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? 43 : 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, checkPayerLimitResult, isoCurrencies, true);
                                                                                    break;
                                                                            }

                                                                            // Whatever the reason, the record gets ErrCode 232
                                                                            // with the repository's reason text as ErrDesc, and
                                                                            // the caller gets FlagCode 232.
                                                                            transaction.Status = "REJECTED";
                                                                            transaction.ErrCode = 232;
                                                                            transaction.ErrDesc = checkPayerLimitResult;
                                                                            string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, 0, user, transactionData);
                                                                            response.Message = "An error has occurred";
                                                                            response.FlagCode = 232;
                                                                            response.GlobalCode = 1;
                                                                            Dictionary<string, string> data = new Dictionary<string, string>();
                                                                            data.Add("TranSimID", TranSimID);
                                                                            response.Data = data;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Each card-rule message maps to one notification
                                                                        // and one flag code, and that code is stored as the
                                                                        // transaction's ErrCode. The string cases must match
                                                                        // the messages assigned above exactly, or the
                                                                        // default case leaves flagCode at 0.
                                                                        int flagCode = 0;
                                                                        switch (returnedError)
                                                                        {
                                                                            case "Cash Withdrawal not allowed-Supplementary":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CashWithdrawalNotAllowedSupplementary", user, transaction, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 239;
                                                                                break;
                                                                            case "Cash Withdrawal not allowed":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CashWithdrawalNotAllowed", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 27;
                                                                                break;
                                                                            case "Online payments not allowed":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "OnlinePaymentsNotAllowed", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 28;
                                                                                break;
                                                                            case "International POS transactions not allowed":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "InternationalPOSTransactionsNotAllowed", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 29;
                                                                                break;
                                                                            case "Local POS transactions not allowed":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "LocalPOSTransactionsNotAllowed", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 60;
                                                                                break;
                                                                            case "Card is stopped":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CardStopped", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 61;
                                                                                break;
                                                                            case "Card limit amount exceeded":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CardLimitAmountExceeded", user, transaction, 48, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 62;
                                                                                break;
                                                                            case "POS payments not allowed":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "POSPaymentsNotAllowed", user, transaction, 43, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 186;
                                                                                break;
                                                                            case "Email is invalid":
                                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "InvalidEmail", user, transaction, transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? 43 : 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                flagCode = 223;
                                                                                break;
                                                                            default:
                                                                                break;
                                                                        }

                                                                        // The card-rule rejection is recorded with the same
                                                                        // code that is returned to the caller, so the record
                                                                        // and the response stay aligned.
                                                                        transaction.Status = "REJECTED";
                                                                        transaction.ErrCode = flagCode;
                                                                        transaction.ErrDesc = returnedError;
                                                                        string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, 0, user, transactionData);
                                                                        response.Message = "An error has occurred";
                                                                        response.FlagCode = flagCode;
                                                                        response.GlobalCode = 1;
                                                                        Dictionary<string, string> data = new Dictionary<string, string>();
                                                                        data.Add("TranSimID", TranSimID);
                                                                        response.Data = data;
                                                                    }
                                                                }

                                                                // This block runs after the whole validation
                                                                // if/else. It acts only when the "A57" branch was
                                                                // taken, because every other path sets
                                                                // sendOverriddenError to true.
                                                                if (!sendOverriddenError)
                                                                {
                                                                    // The record keeps the network's TransactionStatus
                                                                    // text as sent, untrimmed and in its original case,
                                                                    // with ErrCode 36 and the action reason as ErrDesc.
                                                                    transaction.Status = transactionData.TransactionStatus;
                                                                    transaction.ErrCode = 36;
                                                                    transaction.ErrDesc = transactionData.ActionReason;
                                                                    string pushTransactionResult = transactionRepository.PushTransaction("CARDPAYMENT", transaction, 0, user, transactionData);
                                                                    // A successful write is reported with GlobalCode 0
                                                                    // and FlagCode 36, even though the payment itself
                                                                    // was rejected by the network. A failed write gives
                                                                    // FlagCode 237 with no notification.
                                                                    if (!String.IsNullOrEmpty(pushTransactionResult) && pushTransactionResult.Contains("success"))
                                                                    {
                                                                        Global.getInstance().NotifyUser(Session, "PushCardTransaction", "MaxContactlessPayment", user, transaction, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                        response.Message = "Success";
                                                                        response.FlagCode = 36;
                                                                        response.GlobalCode = 0;
                                                                        Dictionary<string, string> data = new Dictionary<string, string>();
                                                                        data.Add("TranSimIDFull", TranSimID);
                                                                        response.Data = data;
                                                                    }
                                                                    else
                                                                    {
                                                                        response.Message = "An error has occurred";
                                                                        response.FlagCode = 237;
                                                                        response.GlobalCode = 1;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // The conversion rate was not 8 characters. No
                                                                // Transaction exists yet, so the notification gets
                                                                // null in its place, along with the currency list.
                                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "ErrorInDataParsing", user, null, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", isoCurrencies, true);
                                                                response.Message = "An error has occurred";
                                                                response.FlagCode = 7;
                                                                response.GlobalCode = 1;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The cached merchant was missing or had no positive
                                                            // id.
                                                            Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CouldntGetCorrespondingMerchant", user, null, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", isoCurrencies, true);
                                                            response.Message = "An error has occurred";
                                                            response.FlagCode = 64;
                                                            response.GlobalCode = 1;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // No collateral cross-rate entry exists from the
                                                        // transaction currency to the settlement currency.
                                                        Global.getInstance().NotifyUser(Session, "PushCardTransaction", "SomethingWentWrong", user, null, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", isoCurrencies, true);
                                                        response.Message = "An error has occurred";
                                                        response.FlagCode = 87;
                                                        response.GlobalCode = 1;
                                                    }
                                                }
                                                else
                                                {
                                                    // One of the currency codes is not in the cache, or
                                                    // its cached Description is empty.
                                                    Global.getInstance().NotifyUser(Session, "PushCardTransaction", "SomethingWentWrong", user, null, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", isoCurrencies, true);
                                                    response.Message = "An error has occurred";
                                                    response.FlagCode = 6;
                                                    response.GlobalCode = 1;
                                                }
                                            }
                                            else if (user.CardStatus.ToUpper().Equals("PENDING"))
                                            {
                                                // A pending card is notified with flag 48 and
                                                // FlagCode 152. The check order means PENDING is
                                                // tested before the user's ActiveCardNumber.
                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "PendingCard", user, null, 48, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                response.Message = "An error has occurred";
                                                response.FlagCode = 152;
                                                response.GlobalCode = 1;
                                            }
                                            else if (String.IsNullOrEmpty(user.ActiveCardNumber))
                                            {
                                                // The card is neither ACTIVE nor PENDING, and the
                                                // user has no active card number on file.
                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CardNoLongerActive-NoActiveCardAvailable", user, null, 48, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", isoCurrencies, true);
                                                response.Message = "An error has occurred";
                                                response.FlagCode = 100;
                                                response.GlobalCode = 1;
                                            }
                                            else
                                            {
                                                // The card is neither ACTIVE nor PENDING, but
                                                // another active card number exists for the user.
                                                Global.getInstance().NotifyUser(Session, "PushCardTransaction", "CardNoLongerActive", user, null, 0, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", isoCurrencies, true);
                                                response.Message = "An error has occurred";
                                                response.FlagCode = 101;
                                                response.GlobalCode = 1;
                                            }
                                        }
                                        else
                                        {
                                            // User not found, or found without a wallet number or
                                            // card status. No notification is sent.
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 5;
                                            response.GlobalCode = 1;
                                        }
                                    }
                                    else
                                    {
                                        // A merchant country code was sent but is not in the
                                        // cached list, or the matched entry has an empty
                                        // description.
                                        response.Message = "An error has occurred";
                                        response.FlagCode = 185;
                                        response.GlobalCode = 1;
                                    }
                                }
                                else
                                {
                                    response.Message = "An error has occurred";
                                    // The country list cache was empty or missing.
                                    response.FlagCode = 184;
                                    response.GlobalCode = 1;
                                }
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                // The cross-rate cache was empty or missing.
                                response.FlagCode = 86;
                                response.GlobalCode = 1;
                            }
                        }
                        else
                        {
                            response.Message = "An error has occurred";
                            // The currency cache was empty or missing.
                            response.FlagCode = 4;
                            response.GlobalCode = 1;
                        }
                    }
                    else
                    {
                        response.Message = "An error has occurred";
                        // At least one of the ten required request fields was empty.
                        response.FlagCode = 3;
                        response.GlobalCode = 1;
                    }
                }
                else
                {
                    response.Message = "An error has occurred";
                    // There was no Session header.
                    response.FlagCode = 2;
                    response.GlobalCode = 1;
                }

                // Reached on every path that did not throw. senderFeesSum is logged as 0 unless
                // the fee step ran.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "PushTransaction", "END", new string[] { "Response", Global.getInstance().serializeToJSON(response), "senderFeesSum", senderFeesSum.ToString() });
                return response;
            }
            catch (Exception ex)
            {
                // Any exception, including parse failures on request or repository strings, is
                // reduced to its message in the log. The caller gets FlagCode 1, the same number a
                // successful push uses, so only GlobalCode 1 marks it as an error.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "PushTransaction", "ERROR", new string[] { "Exception Message", ex.Message });
                Response res = new Response()
                {
                    FlagCode = 1,
                    GlobalCode = 1,
                    Message = "An error has occurred"
                };

                return res;
            }
        }

        /// <summary>
        /// Reverses an earlier card transaction, fully or partially. The original is found through
        /// the first 20 characters of OriginalDataElements plus the retrieval reference number. An
        /// optional time-frame check is applied, reversal amounts are derived from the stored
        /// equivalents minus any collateral-adjusted replacement amount, and then the repository
        /// reverses the transaction and fees are reversed. Unlike PushTransaction, the card status
        /// is not checked.
        /// </summary>
        [HttpPost]
        [Route("ReverseTransaction")]
        public Response ReverseTransaction(TransactionData transactionData)
        {
            string Session = "";
            User user = null;
            Response response = null;

            try
            {
                // As in PushTransaction, this log entry is written before the header is read, with
                // an empty session and user id 0.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "ReverseTransaction", "START", new string[] { "TransactionData", Global.getInstance().serializeToJSON(transactionData) });
                response = new Response();

                // A missing Session header returns FlagCode 21.
                if (Request.Headers.Contains("Session"))
                {
                    Session = Request.Headers.GetValues("Session").First();
                    transactionRepository.Session = Session;

                    // Only card number, retrieval reference and original data elements are
                    // required. Missing currencies are not rejected here, but they find no cached
                    // match below and end with FlagCode 25.
                    if (!String.IsNullOrEmpty(transactionData.CardNumber) && !String.IsNullOrEmpty(transactionData.RetrievalReferenceNo) && !String.IsNullOrEmpty(transactionData.OriginalDataElements))
                    {
                        // A null or empty currency cache gives FlagCode 26.
                        List<ISOCurrency> isoCurrencies = (List<ISOCurrency>)Global.getInstance().GetDataFromCache("ISOCurrencies");
                        if (isoCurrencies != null && isoCurrencies.Count > 0)
                        {
                            // A null request code never equals a cached ISOCode, so FirstOrDefault
                            // returns null. Unlike PushTransaction, this check requires AlphaCode
                            // rather than Description.
                            ISOCurrency settlementCurrency = isoCurrencies.FirstOrDefault(c => c.ISOCode.Equals(transactionData.SettlementCurrency));
                            ISOCurrency transactionCurrency = isoCurrencies.FirstOrDefault(c => c.ISOCode.Equals(transactionData.TransactionCurrency));
                            if (settlementCurrency != null && transactionCurrency != null && !String.IsNullOrEmpty(settlementCurrency.AlphaCode) && !String.IsNullOrEmpty(transactionCurrency.AlphaCode))
                            {
                                // A null or empty cross-rate cache gives FlagCode 88.
                                List<Currency_CollateralCrossRate> collateralCrossRates = (List<Currency_CollateralCrossRate>)Global.getInstance().GetDataFromCache("CollateralCrossRatePercentages");
                                if (collateralCrossRates != null && collateralCrossRates.Count > 0)
                                {
                                    // The pair is directional, from transaction currency to
                                    // settlement currency, and is needed even for a full reversal,
                                    // where the percentage is never used. A missing entry gives
                                    // FlagCode 89.
                                    Predicate<Currency_CollateralCrossRate> crossRatePredicate = new Predicate<Currency_CollateralCrossRate>(c => c.ISOCurrencyFrom.Equals(transactionCurrency.ISOCode) && c.ISOCurrencyTo.Equals(settlementCurrency.ISOCode));
                                    Currency_CollateralCrossRate crossRate = collateralCrossRates.Find(crossRatePredicate);
                                    if (crossRate != null && !String.IsNullOrEmpty(crossRate.ISOCurrencyFrom))
                                    {
                                        UserRepository userRepository = new UserRepository();
                                        userRepository.Session = Session;
                                        // The third argument is false here, where PushTransaction
                                        // passes true. A missing user or wallet gives FlagCode 23.
                                        user = userRepository.GetUser(transactionData.CardNumber, transactionData.AccountIdentification1, false);
                                        if (user != null && !String.IsNullOrEmpty(user.WalletNumber))
                                        {
                                            // Substring(0, 20) throws when OriginalDataElements is
                                            // shorter than 20 characters, which lands in the catch
                                            // with FlagCode 20. A result of 18 characters or fewer
                                            // is treated as "nothing to reverse" rather than an
                                            // error.
                                            string getUniqueTransactionResult = transactionRepository.GetUniqueTransaction(transactionData.OriginalDataElements.Substring(0, 20), transactionData.RetrievalReferenceNo, user.UserID);
                                            if (!String.IsNullOrEmpty(getUniqueTransactionResult) && getUniqueTransactionResult.Length > 18)
                                            {
                                                // The result is split on ";", and at least ten
                                                // segments are required. Fewer segments make the
                                                // indexing below throw into the catch.
                                                string[] uniqTransactionSeg = getUniqueTransactionResult.Split(new string[] { ";" }, StringSplitOptions.None);
                                                string tranSimID = uniqTransactionSeg[0];
                                                string drAmount_Equivalence = uniqTransactionSeg[1];
                                                string crAmount_Equivalence = uniqTransactionSeg[2];
                                                string type = uniqTransactionSeg[3];
                                                string drCurrency = uniqTransactionSeg[4];
                                                string crCurrency = uniqTransactionSeg[5];
                                                string simAmount = uniqTransactionSeg[7];
                                                string simCurrency = uniqTransactionSeg[8];
                                                // The rate sits at index 6, between the currencies
                                                // and the stored amount. It is parsed as an int when
                                                // the repository is called.
                                                string rate = uniqTransactionSeg[6];
                                                string transactionDateTime = uniqTransactionSeg[9];

                                                decimal collateral = 0;
                                                // The time-frame rule applies only when the request
                                                // says a timestamp was sent. Otherwise a reversal
                                                // can arrive at any time after the original.
                                                if (transactionData.isSentTimeStamp)
                                                {
                                                    // The stored time uses a two-digit year, matching
                                                    // the TranSimID prefix, while the request TimeStamp
                                                    // uses a four-digit year. Either string failing its
                                                    // format throws into the catch with FlagCode 20.
                                                    DateTime transactionDateTime2 = DateTime.ParseExact(transactionDateTime, "yyMMddHHmmssfff", null);
                                                    // The reversal is refused once the frame has fully
                                                    // elapsed. With a 30-minute frame and an original at
                                                    // 10:00:00.000, a request stamped 10:30:00.000 is
                                                    // rejected, while 10:29:59.999 is still accepted.
                                                    if (transactionDateTime2.AddMinutes(Global.getInstance().cardConfig.ReversalTimeFrame_Minutes) <= DateTime.ParseExact(transactionData.TimeStamp, "yyyyMMddHHmmssfff", null))
                                                    {
                                                        // This early return writes its own END log entry,
                                                        // because it skips the shared log at the end of the
                                                        // try.
                                                        response.Message = "REJECTED";
                                                        response.FlagCode = 236;
                                                        response.GlobalCode = 1;
                                                        Global.getInstance().Log(Session, user != null ? user.UserID : 0, "ReverseTransaction", "END", new string[] { "Response", Global.getInstance().serializeToJSON(response) });
                                                        return response;
                                                    }
                                                }

                                                // Both replacement amounts must be present for a
                                                // partial reversal. If only one is sent, the request
                                                // is handled as a full reversal.
                                                if (!String.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) && !String.IsNullOrEmpty(transactionData.ReplacementAmountTransaction))
                                                {
                                                    // This branch compares ISOCode, while
                                                    // PushTransaction compared AlphaCode when choosing
                                                    // which amount to use. It then uses the transaction
                                                    // amount for same-currency pairs and the settlement
                                                    // amount otherwise, each with its own precision.
                                                    if (transactionCurrency.ISOCode.Equals(settlementCurrency.ISOCode))
                                                    {
                                                        collateral = Global.getInstance().FormatAmountFromISO(transactionData.ReplacementAmountTransaction, Int32.Parse(transactionCurrency.Precision), 12);
                                                    }
                                                    else
                                                    {
                                                        collateral = Global.getInstance().FormatAmountFromISO(transactionData.ReplacementAmountSettlement, Int32.Parse(settlementCurrency.Precision), 12);
                                                    }
                                                    // The replacement amount gets the same collateral
                                                    // cut and half-to-even rounding as the original
                                                    // push. For example, 40.00 with a 5 percent entry
                                                    // becomes 38.00.
                                                    collateral = Math.Round(collateral * (1 - (crossRate.CollateralCrossRate_Perc / 100)), 2);
                                                }
                                                // Without a replacement, the stored equivalent is
                                                // reversed in full. With one, the adjusted
                                                // replacement is subtracted. For example, a stored
                                                // 97.50 minus 38.00 gives 59.50. decimal.Parse uses
                                                // the current culture and throws on malformed stored
                                                // text.
                                                decimal calculatedDrAmount = (string.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) || string.IsNullOrEmpty(transactionData.ReplacementAmountTransaction)) ? decimal.Parse(drAmount_Equivalence) : decimal.Parse(drAmount_Equivalence) - collateral;
                                                decimal calculatedCrAmount = (string.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) || string.IsNullOrEmpty(transactionData.ReplacementAmountTransaction)) ? decimal.Parse(crAmount_Equivalence) : decimal.Parse(crAmount_Equivalence) - collateral;

                                                // The balance format and parsing rules are the same
                                                // as in PushTransaction. A missing separator or an
                                                // unparsable part gives FlagCode 151.
                                                string UserBalance = userRepository.getUserBalance(user.UserID);
                                                if (!String.IsNullOrEmpty(UserBalance) && UserBalance.Contains("!#!"))
                                                {
                                                    string[] Balances = UserBalance.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                                    decimal currBalance;
                                                    bool isDecimal = decimal.TryParse(Balances[0], out currBalance);
                                                    decimal availBalance;
                                                    bool isDecimal1 = decimal.TryParse(Balances[1], out availBalance);

                                                    if (isDecimal && isDecimal1)
                                                    {
                                                        // The current balance and both recalculated amounts
                                                        // are passed on, along with the timestamp flag.
                                                        // Int32.Parse of the stored rate throws on
                                                        // non-integer text.
                                                        string reverseTranResult = transactionRepository.ReverseTransaction(tranSimID, currBalance, user.UserID, calculatedDrAmount, calculatedCrAmount, Int32.Parse(rate), transactionData.isSentTimeStamp);
                                                        // As with pushing, success is detected by the
                                                        // substring "success". Anything else gives FlagCode
                                                        // 24.
                                                        if (!String.IsNullOrEmpty(reverseTranResult) && reverseTranResult.Contains("success"))
                                                        {
                                                            string[] reverseTran = reverseTranResult.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                                            // Fees tied to the original TranSimID are reversed
                                                            // after the transaction itself, with isFeeCard
                                                            // "false" and UserID 0.
                                                            ReverseFeeObj reverseFeeObj = new ReverseFeeObj()
                                                            {
                                                                transimId = Int64.Parse(tranSimID),
                                                                isFeeCard = "false",
                                                                UserID = 0
                                                            };
                                                            Global.getInstance().ReverseFee(reverseFeeObj);
                                                            // This object is rebuilt from the stored segments
                                                            // only to fill notification text. It is not written
                                                            // anywhere, and Amount comes from the stored amount,
                                                            // not the request.
                                                            Transaction transaction = new Transaction()
                                                            {
                                                                Amount = Decimal.Parse(simAmount),
                                                                Currency = simCurrency,
                                                                CrAmount = calculatedCrAmount,
                                                                Type = type,
                                                                DrAmount = calculatedDrAmount,
                                                                TranSimID = Int64.Parse(tranSimID),
                                                                CrCurrency = crCurrency,
                                                                DrCurrency = drCurrency
                                                            };

                                                            // Notifications are sent only when the request asks
                                                            // for them. The reversal and fee reversal have
                                                            // already run either way.
                                                            if (transactionData.isNotify)
                                                            {

                                                                // The type is lower-cased so stored names match in
                                                                // any case. Each branch chooses Partial or Full by
                                                                // the same two-replacement test used for the
                                                                // amounts, and any other type sends nothing.
                                                                switch (transaction.Type.ToLower())
                                                                {
                                                                    case "c_wallettocashatm":
                                                                        {
                                                                            if (!String.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) && !String.IsNullOrEmpty(transactionData.ReplacementAmountTransaction))
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardATMWithdrawalReversedPartial", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardATMWithdrawalReversedFull", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                        }
                                                                    case "c_wallettocashadvance":
                                                                        {
                                                                            if (!String.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) && !String.IsNullOrEmpty(transactionData.ReplacementAmountTransaction))
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardCashAdvanceReversedPartial", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardCashAdvanceReversedFull", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                        }
                                                                    case "c_wallettomerchantonline":
                                                                        {
                                                                            if (!String.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) && !String.IsNullOrEmpty(transactionData.ReplacementAmountTransaction))
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardMerchantOnlineReversedPartial", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardMerchantOnlineReversedFull", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                        }
                                                                    case "c_wallettomerchantpos":
                                                                        {
                                                                            if (!String.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) && !String.IsNullOrEmpty(transactionData.ReplacementAmountTransaction))
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardPOSReversedPartial", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardPOSReversedFull", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                        }
                                                                    case "c_moneysend":
                                                                        {
                                                                            if (!String.IsNullOrEmpty(transactionData.ReplacementAmountSettlement) && !String.IsNullOrEmpty(transactionData.ReplacementAmountTransaction))
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardMoneySendReversedPartial", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance().NotifyUser(Session, "ReverseCardTransaction", "CardMoneySendReversedFull", user, transaction, 0, true, false, true, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                                                                                break;
                                                                            }
                                                                        }
                                                                    default:
                                                                        break;
                                                                }
                                                            }

                                                            // Success is reported with FlagCode 5 and the full
                                                            // TranSimID of the original transaction, not a new
                                                            // id.
                                                            response.Message = "Reversed";
                                                            response.FlagCode = 5;
                                                            response.GlobalCode = 0;
                                                            Dictionary<string, string> data = new Dictionary<string, string>();
                                                            data.Add("TranSimIDFull", tranSimID);
                                                            response.Data = data;
                                                        }
                                                        else
                                                        {
                                                            // The repository did not report success. No fee
                                                            // reversal or notification was attempted.
                                                            response.Message = "An error has occurred";
                                                            response.FlagCode = 24;
                                                            response.GlobalCode = 1;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // One of the two balance parts was not a decimal.
                                                        response.Message = "An error has occurred";
                                                        response.FlagCode = 151;
                                                        response.GlobalCode = 1;
                                                    }
                                                }
                                                else
                                                {
                                                    // The balance call returned nothing or a string
                                                    // without "!#!". The code is the same as the parse
                                                    // failure above.
                                                    response.Message = "An error has occurred";
                                                    response.FlagCode = 151;
                                                    response.GlobalCode = 1;
                                                }
                                            }
                                            else
                                            {
                                                // No matching original transaction was found. This
                                                // counts as a normal outcome, with GlobalCode 0 and
                                                // FlagCode 4.
                                                response.Message = "No Reversal";
                                                response.FlagCode = 4;
                                                response.GlobalCode = 0;
                                            }
                                        }
                                        else
                                        {
                                            // The user was not found or has no wallet number.
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 23;
                                            response.GlobalCode = 1;
                                        }
                                    }
                                    else
                                    {
                                        // No cross-rate entry exists for the currency pair.
                                        response.Message = "An error has occurred";
                                        response.FlagCode = 89;
                                        response.GlobalCode = 1;
                                    }
                                }
                                else
                                {
                                    // The cross-rate cache was empty or missing.
                                    response.Message = "An error has occurred";
                                    response.FlagCode = 88;
                                    response.GlobalCode = 1;
                                }
                            }
                            else
                            {
                                // A currency code was missing or unknown, or its cached AlphaCode
                                // is empty.
                                response.Message = "An error has occurred";
                                response.FlagCode = 25;
                                response.GlobalCode = 1;
                            }
                        }
                        else
                        {
                            // The currency cache was empty or missing.
                            response.Message = "An error has occurred";
                            response.FlagCode = 26;
                            response.GlobalCode = 1;
                        }
                    }
                    else
                    {
                        // Card number, retrieval reference or original data elements was empty.
                        response.Message = "An error has occurred";
                        response.FlagCode = 22;
                        response.GlobalCode = 1;
                    }
                }
                else
                {
                    // There was no Session header.
                    response.Message = "An error has occurred";
                    response.FlagCode = 21;
                    response.GlobalCode = 1;
                }

                // The shared END log. The time-frame rejection writes its own and returns before
                // reaching this point.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "ReverseTransaction", "END", new string[] { "Response", Global.getInstance().serializeToJSON(response) });
                return response;
            }
            catch (Exception ex)
            {
                // Any exception, including short OriginalDataElements, too few stored segments or
                // bad timestamps, ends here with FlagCode 20.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "ReverseTransaction", "ERROR", new string[] { "Exception Message", ex.Message });
                Response res = new Response()
                {
                    FlagCode = 20,
                    GlobalCode = 1,
                    Message = "An error has occurred"
                };

                return res;
            }
        }

        /// <summary>
        /// Returns the last transactions for an active card as a currency code plus an encoded
        /// block. Both PAN and account number come from the query string, and only PAN is required.
        /// </summary>
        [HttpGet]
        [Route("GetMiniStatement")]
        public Response GetMiniStatement(String PAN, String AcctNo)
        {
            string Session = "";
            User user = null;
            Response response = null;

            try
            {
                // The PAN is masked through UserController.MaskPan before it reaches the log,
                // unlike the other actions, which log the whole request body.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "GetMiniStatement", "START", new string[] { "PAN", UserController.MaskPan(PAN) });
                response = new Response();

                // A missing Session header gives FlagCode 15.
                if (Request.Headers.Contains("Session"))
                {
                    Session = Request.Headers.GetValues("Session").First();
                    transactionRepository.Session = Session;

                    // An empty PAN gives FlagCode 16. AcctNo may be null and is passed to GetUser
                    // as is.
                    if (!String.IsNullOrEmpty(PAN))
                    {
                        UserRepository userRepository = new UserRepository();
                        userRepository.Session = Session;
                        // The third argument is true, matching PushTransaction's lookup.
                        user = userRepository.GetUser(PAN, AcctNo, true);
                        // A minimal request object is built so that NotifyUser receives the card
                        // number as in the other actions.
                        TransactionData transactionData = new TransactionData()
                        {
                            CardNumber = PAN
                        };
                        // All four conditions must hold. Any user who fails one goes to the
                        // PENDING test and then to FlagCode 17.
                        if (user != null && !String.IsNullOrEmpty(user.WalletNumber) && !String.IsNullOrEmpty(user.CardStatus) && user.CardStatus.ToUpper().Equals("ACTIVE"))
                        {
                            string Transactions = transactionRepository.GetTransactions(user.UserID);
                            // The repository reports failure through the texts "no attribute",
                            // "error" and "something went wrong", or an empty result. Any of these
                            // gives FlagCode 18.
                            if (!Transactions.Equals("no attribute") && !Transactions.Equals("error") && !Transactions.Equals("something went wrong") && !String.IsNullOrEmpty(Transactions))
                            {
                                // The user is notified of the statement request before the
                                // response is built, under the PersonalInformation notification
                                // type.
                                Global.getInstance().NotifyUser(Session, "GetCardMiniStatement", "RequestCardMiniStatement", user, null, 0, true, false, false, UserInbox.NotificationTypes.PersonalInformation, transactionData, "", null, true);
                                response.Message = "Success";
                                response.FlagCode = 3;
                                response.GlobalCode = 0;
                                Dictionary<string, string> data = new Dictionary<string, string>();
                                // The first three characters are returned as the currency code and
                                // the rest as additional data. For example, "XYZ0001" gives "XYZ"
                                // and "0001". A successful result shorter than three characters
                                // makes Substring throw into the catch with FlagCode 14.
                                data.Add("CurrencyCode", Transactions.Substring(0, 3));
                                data.Add("AdditionalData", Transactions.Substring(3));
                                response.Data = data;
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = 18;
                                response.GlobalCode = 1;
                            }
                        }
                        else if (user != null && user.CardStatus.ToUpper().Equals("PENDING"))
                        {
                            Global.getInstance().NotifyUser(Session, "GetCardMiniStatement", "PendingCard", user, null, 48, true, false, false, UserInbox.NotificationTypes.Payment, transactionData, "", null, true);
                            response.Message = "An error has occurred";
                            response.FlagCode = 153;
                            response.GlobalCode = 1;
                        }
                        else
                        {
                            // The user is missing, lacks a wallet, or has a card status that is
                            // neither ACTIVE nor PENDING.
                            response.Message = "An error has occurred";
                            response.FlagCode = 17;
                            response.GlobalCode = 1;
                        }
                    }
                    else
                    {
                        // The PAN query parameter was empty or absent.
                        response.Message = "An error has occurred";
                        response.FlagCode = 16;
                        response.GlobalCode = 1;
                    }
                }
                else
                {
                    // There was no Session header.
                    response.Message = "An error has occurred";
                    response.FlagCode = 15;
                    response.GlobalCode = 1;
                }

                // Logs the serialized response, whichever branch produced it.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "GetMiniStatement", "END", new string[] { "Response", Global.getInstance().serializeToJSON(response) });
                return response;
            }
            catch (Exception ex)
            {
                // Any exception gives FlagCode 14, with only the exception message logged.
                Global.getInstance().Log(Session, user != null ? user.UserID : 0, "GetMiniStatement", "ERROR", new string[] { "Exception Message", ex.Message });
                Response res = new Response()
                {
                    FlagCode = 14,
                    GlobalCode = 1,
                    Message = "An error has occurred"
                };

                return res;
            }
        }
    }
}
