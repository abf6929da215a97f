/*
 * Holds one lazily built, process-wide object that reads Web.config settings and, through
 * LoadDatabaseSettings, one-time reference rows from SQL Server when it is first requested.
 * Controllers and repositories reach it through getInstance and share its settings, the cached
 * lists from GetDataFromCache, a daily log file, JSON helpers, notification and mail senders, fee
 * calls, card request files and a REST client with a cached API token. Apart from construction and
 * createAPIToken, the public methods that reach the database, files, mail or network catch their
 * exceptions, log them, and return a fallback value or nothing. Shared mutable state is guarded by
 * three locks: tokenLock for the token, logLock for the log file, and the Random instance locked
 * on itself.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Text;
using Newtonsoft.Json;
using velvoVel.Controllers;
using velvoVel.Model;
using velvoVel.Models;

namespace velvoVel.Common
{
    /// <summary>
    /// The program's singleton: settings from Web.config, reference data from the database, logging, JSON, and the
    /// services that the controllers and repositories share (fees, notifications, mail, card processor).
    /// </summary>
    public sealed class Global
    {
        /// <summary>
        /// PublicationOnly lets racing threads each run the constructor, including its database
        /// reads, but only one instance is kept; a constructor exception is not cached, so a later
        /// getInstance tries again.
        /// </summary>
        private static readonly Lazy<Global> instance = new Lazy<Global>(() => new Global(), System.Threading.LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Serialises appends so log lines from concurrent requests neither interleave nor collide
        /// on the file.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Held while a token is fetched, so concurrent refreshes run one after another.
        /// </summary>
        private static readonly object tokenLock = new object();
        /// <summary>
        /// Random is not thread-safe, so GenRandomSerialNum locks on this instance before drawing.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// Local time from which getExistingToken treats APIToken as stale; set in createAPIToken
        /// from expires_in.
        /// </summary>
        private DateTime tokenExpiry;

        /// <summary>
        /// Every database method opens its own connection from this string.
        /// </summary>
        public string conString { get; set; }
        public bool isTrace { get; set; }
        public bool isProduction { get; set; }
        public string ZPK { get; set; }
        public string CARD_NUMBER_ENCRYPTION_KEY { get; set; }
        public string CVC_ENCRYPTION_KEY { get; set; }
        public string PIN_ENCRYPTION_KEY { get; set; }
        public string CSC_POSTPIN_UPDATE { get; set; }
        public string PRODUCTION_CSC_POSTPIN_UPDATE { get; set; }
        /// <summary>
        /// Bounds of the campaign window; DateTime.MinValue when the setting is empty or missing.
        /// </summary>
        public DateTime DateFromCampaignFreeSuppCard { get; set; }
        public DateTime DateToCampaignFreeSuppCard { get; set; }
        /// <summary>
        /// The SysAccounts row whose Description equals the FeesAccountDescription setting, read
        /// once in the constructor.
        /// </summary>
        public SysAccount FeesAccount { get; set; }
        public decimal CardHeldAmount { get; set; }
        public int CVCValidationWaitMilliSec { get; set; }
        /// <summary>
        /// Recipients for ValidateCashouts alerts, separated by ';' or ',' as SendNewMailReport
        /// splits them.
        /// </summary>
        public string emailsToAlert { get; set; }
        /// <summary>
        /// This and cardEvents_Schedules are filled once by LoadDatabaseSettings in the
        /// constructor.
        /// </summary>
        public CardConfig cardConfig { get; set; }
        public List<CardEvents_Schedule> cardEvents_Schedules { get; set; }
        /// <summary>
        /// Bearer token for the card processor; getExistingToken refreshes it and sets it to null
        /// when a refresh fails.
        /// </summary>
        public Token APIToken { get; set; }

        /// <summary>
        /// The first call builds the instance, so it throws if the configuration or the database
        /// cannot be read.
        /// </summary>
        public static Global getInstance()
        {
            return instance.Value;
        }

        /// <summary>
        /// appSettings are read before LoadDatabaseSettings, which needs conString already set.
        /// </summary>
        private Global()
        {
            // Throws NullReferenceException when no connection string named velvoVel exists.
            conString = ConfigurationManager.ConnectionStrings["velvoVel"].ConnectionString;
            // A missing setting reads as "false"; any text bool.Parse rejects, such as "1" or
            // "yes", makes construction throw.
            isTrace = bool.Parse(Setting("isTrace") ?? "false");
            isProduction = bool.Parse(Setting("isProduction") ?? "false");
            // Each of these is null when its appSettings key is absent.
            ZPK = Setting("ZPK");
            CARD_NUMBER_ENCRYPTION_KEY = Setting("CARD_NUMBER_ENCRYPTION_KEY");
            CVC_ENCRYPTION_KEY = Setting("CVC_ENCRYPTION_KEY");
            PIN_ENCRYPTION_KEY = Setting("PIN_ENCRYPTION_KEY");
            CSC_POSTPIN_UPDATE = Setting("CSC_POSTPIN_UPDATE");
            PRODUCTION_CSC_POSTPIN_UPDATE = Setting("PRODUCTION_CSC_POSTPIN_UPDATE");
            DateFromCampaignFreeSuppCard = ParseSettingDate("DateFromCampaignFreeSuppCard");
            DateToCampaignFreeSuppCard = ParseSettingDate("DateToCampaignFreeSuppCard");
            LoadDatabaseSettings();
        }

        /// <summary>
        /// Returns null, not an empty string, for an absent key.
        /// </summary>
        private static string Setting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Any non-empty text must match yyyy-MM-dd HH:mm:ss exactly in the invariant culture, or
        /// ParseExact throws and construction fails.
        /// </summary>
        private static DateTime ParseSettingDate(string name)
        {
            string value = Setting(name);
            return String.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads sysconfig, SysAccounts, CardConfig and CardEvents_Schedule in that order over one
        /// connection. For the first three, Read() is not checked, so an empty result makes the
        /// column indexer throw and construction fail.
        /// </summary>
        private void LoadDatabaseSettings()
        {
            using (SqlConnection con = new SqlConnection(conString))
            {
                con.Open();
                // Only the first row is read; without an order by, which row that is depends on
                // SQL Server.
                SqlCommand cmd = new SqlCommand("select top 1 emailsToAlert, CVCValidationWaitMilliSec, MPMinimumCardHeldAmount from sysconfig", con);
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    rdr.Read();
                    emailsToAlert = rdr["emailsToAlert"].ToString();
                    // Columns pass through ToString and Parse, so a NULL column becomes "" and
                    // Parse throws.
                    CVCValidationWaitMilliSec = int.Parse(rdr["CVCValidationWaitMilliSec"].ToString());
                    CardHeldAmount = decimal.Parse(rdr["MPMinimumCardHeldAmount"].ToString());
                }

                // The connection is reused; each reader is disposed by its using block before the
                // next command runs, which a connection without multiple active result sets
                // requires.
                cmd = new SqlCommand("select id, Description, AccountNo, Balance, Status, DateChanged from SysAccounts where Description=@Description", con);
                cmd.Parameters.AddWithValue("@Description", Setting("FeesAccountDescription"));
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // With several rows matching the description, only the first is used.
                    rdr.Read();
                    FeesAccount = new SysAccount()
                    {
                        id = int.Parse(rdr["id"].ToString()),
                        Description = rdr["Description"].ToString(),
                        AccountNo = rdr["AccountNo"].ToString(),
                        Balance = decimal.Parse(rdr["Balance"].ToString()),
                        Status = rdr["Status"].ToString(),
                        DateChanged = rdr["DateChanged"].ToString()
                    };
                }

                // Every CardConfig value must be an integer; a NULL or non-numeric column stops
                // construction.
                cmd = new SqlCommand("select top 1 resetPINRequests_DaysFrequency, changePIN_HoursFrequency, changePIN_MinutesFrequency_OnFirstCall, ExpectedWaitingTimeForPINSMS, ReversalTimeFrame_Minutes from CardConfig", con);
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    rdr.Read();
                    cardConfig = new CardConfig()
                    {
                        resetPINRequests_DaysFrequency = int.Parse(rdr["resetPINRequests_DaysFrequency"].ToString()),
                        changePIN_HoursFrequency = int.Parse(rdr["changePIN_HoursFrequency"].ToString()),
                        changePIN_MinutesFrequency_OnFirstCall = int.Parse(rdr["changePIN_MinutesFrequency_OnFirstCall"].ToString()),
                        ExpectedWaitingTimeForPINSMS = int.Parse(rdr["ExpectedWaitingTimeForPINSMS"].ToString()),
                        ReversalTimeFrame_Minutes = int.Parse(rdr["ReversalTimeFrame_Minutes"].ToString())
                    };
                }

                // A new list is assigned before filling, so zero rows give an empty schedule
                // rather than null.
                cardEvents_Schedules = new List<CardEvents_Schedule>();
                cmd = new SqlCommand("select Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend from CardEvents_Schedule", con);
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // A bit column reads as "True" or "False", which bool.Parse accepts; NULL
                        // in isWeekend would throw.
                        cardEvents_Schedules.Add(new CardEvents_Schedule()
                        {
                            Day = rdr["Day"].ToString(),
                            Journee1 = rdr["Journee1"].ToString(),
                            Journee2 = rdr["Journee2"].ToString(),
                            ChangePINStarting = rdr["ChangePINStarting"].ToString(),
                            ChangePINEnding = rdr["ChangePINEnding"].ToString(),
                            isWeekend = bool.Parse(rdr["isWeekend"].ToString())
                        });
                    }
                }
            }
        }

        #region logging and JSON

        /// <summary>
        /// Appends one pipe-separated line to the day's file in the LogFolder setting, e.g.
        /// Log("S1", 5, "F", "END", "a", "b") writes "&lt;time&gt; | S1 | 5 | F | END | a | b".
        /// Every exception, including a missing folder setting, is swallowed, so logging never
        /// throws to the caller.
        /// </summary>
        public void Log(string session, int userID, string functionName, string step, params string[] details)
        {
            try
            {
                // With no details, params passes an empty array, so the line ends in a trailing "
                // | "; the null check only covers an explicit null argument.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + session + " | " + userID + " | " + functionName + " | " + step
                    + (details == null ? "" : " | " + String.Join(" | ", details));
                string folder = Setting("LogFolder");
                lock (logLock)
                {
                    Directory.CreateDirectory(folder);
                    // The file name is built from today's date on each call, so logging rolls to a
                    // new file at midnight.
                    File.AppendAllText(Path.Combine(folder, "velvoVel_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public string serializeToJSON(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public T deserializeJSON<T>(string json)
        {
            // Null or empty input yields default(T), which is null for classes; malformed JSON
            // still throws.
            return String.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Returns a random number zero-padded to digits characters, e.g. digits 4 draws from 0 to
        /// 9999 and 42 becomes "0042". Digits from 1 to 9 keep 10^digits within int.
        /// </summary>
        public string GenRandomSerialNum(int digits)
        {
            int max = (int)Math.Pow(10, digits);
            lock (random)
                return random.Next(max).ToString().PadLeft(digits, '0');
        }

        /// <summary>
        /// Scales a string of minor units down by the currency precision, e.g. "000000012345" with
        /// precision 2 gives 123.45; the text must parse as a decimal in the invariant culture.
        /// </summary>
        public decimal FormatAmountFromISO(string isoAmount, int precision, int length)
        {
            return decimal.Parse(isoAmount, CultureInfo.InvariantCulture) / (decimal)Math.Pow(10, precision);
        }

        /// <summary>
        /// Scales the absolute amount to minor units, rounds halves away from zero and left-pads to
        /// length, e.g. -12.345 with precision 2 and length 12 gives "000000001235". The sign is
        /// dropped, and a value longer than length is not cut.
        /// </summary>
        public string FormatAmountToISO(decimal amount, int precision, int length)
        {
            long minorUnits = (long)Math.Round(Math.Abs(amount) * (decimal)Math.Pow(10, precision), MidpointRounding.AwayFromZero);
            return minorUnits.ToString().PadLeft(length, '0');
        }

        /// <summary>
        /// Read-through cache: a miss loads from the database and stores the result in the shared
        /// MemoryCache with no expiry. A null load, from an unknown key or a missing merchant, is
        /// not stored and is retried on the next call; any error is logged and returns null.
        /// </summary>
        public object GetDataFromCache(string key)
        {
            try
            {
                object data = MemoryCache.Default.Get(key);
                if (data == null)
                {
                    data = LoadCacheData(key);
                    if (data != null)
                        MemoryCache.Default.Set(key, data, ObjectCache.InfiniteAbsoluteExpiration);
                }
                return data;
            }
            catch (Exception ex)
            {
                Log("", 0, "GetDataFromCache", "ERROR", key, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each known key maps to one query and result type; an unknown key opens the connection
        /// but runs no query and returns null.
        /// </summary>
        private object LoadCacheData(string key)
        {
            using (SqlConnection con = new SqlConnection(conString))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand() { Connection = con };
                switch (key)
                {
                    case "ISOCurrencies":
                        cmd.CommandText = "select id, ISOCode, Description, [Precision], AlphaCode from ISOCurrency";
                        List<ISOCurrency> currencies = new List<ISOCurrency>();
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                currencies.Add(new ISOCurrency() { id = int.Parse(rdr["id"].ToString()), ISOCode = rdr["ISOCode"].ToString(), Description = rdr["Description"].ToString(), Precision = rdr["Precision"].ToString(), AlphaCode = rdr["AlphaCode"].ToString() });
                        // An empty table gives an empty list, which is cached like any other
                        // result.
                        return currencies;
                    case "ISOCountries":
                        cmd.CommandText = "select description, _2DAlphaCode, _3DAlphaCode from ISOCountry";
                        List<ISOCountry> countries = new List<ISOCountry>();
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                countries.Add(new ISOCountry() { description = rdr["description"].ToString(), _2DAlphaCode = rdr["_2DAlphaCode"].ToString(), _3DAlphaCode = rdr["_3DAlphaCode"].ToString() });
                        return countries;
                    case "CollateralCrossRatePercentages":
                        cmd.CommandText = "select ISOCurrencyFrom, ISOCurrencyTo, CollateralCrossRate_Perc from Currency_CollateralCrossRate";
                        List<Currency_CollateralCrossRate> rates = new List<Currency_CollateralCrossRate>();
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                rates.Add(new Currency_CollateralCrossRate() { ISOCurrencyFrom = rdr["ISOCurrencyFrom"].ToString(), ISOCurrencyTo = rdr["ISOCurrencyTo"].ToString(), CollateralCrossRate_Perc = decimal.Parse(rdr["CollateralCrossRate_Perc"].ToString()) });
                        return rates;
                    case "CSCMerchant":
                        cmd.CommandText = "select MerchantID, MerchantName, Description, WalletNumber from Merchant_Master where MerchantID=@MerchantID";
                        // CSCMerchantID must hold an integer; int.Parse throws otherwise, and
                        // GetDataFromCache logs that and returns null.
                        cmd.Parameters.AddWithValue("@MerchantID", int.Parse(Setting("CSCMerchantID")));
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                            if (rdr.Read())
                                return new Merchant_Master() { MerchantID = int.Parse(rdr["MerchantID"].ToString()), MerchantName = rdr["MerchantName"].ToString(), Description = rdr["Description"].ToString(), WalletNumber = rdr["WalletNumber"].ToString() };
                        return null;
                    default:
                        return null;
                }
            }
        }

        #endregion

        #region notifications and mail

        /// <summary>
        /// Loads a message template from DynamicText by form, function name and the user's
        /// isLatinText flag, fills its placeholders, and sends it as a push only when
        /// sendNotification is true. When no template exists, the call logs that and returns
        /// without sending.
        /// </summary>
        public void NotifyUser(string session, string form, string functionName, User user, Transaction transaction, int flag, bool isCard, bool isDebit, bool isPayment,
            UserInbox.NotificationTypes notificationType, TransactionData transactionData, string additionalText, List<ISOCurrency> isoCurrencies, bool sendNotification)
        {
            try
            {
                string text = null;
                using (SqlConnection con = new SqlConnection(conString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("select top 1 CurrentText from DynamicText where Form=@Form and Functions=@Functions and IsLatin=@IsLatin", con);
                    cmd.Parameters.AddWithValue("@Form", form);
                    cmd.Parameters.AddWithValue("@Functions", functionName);
                    cmd.Parameters.AddWithValue("@IsLatin", user.isLatinText);
                    object result = cmd.ExecuteScalar();
                    // Both a missing row and a NULL CurrentText leave text null.
                    if (result != null && result != DBNull.Value)
                        text = result.ToString();
                }
                if (text == null)
                {
                    Log(session, user.UserID, "NotifyUser", "END", "No DynamicText for " + form + "/" + functionName);
                    return;
                }

                // Amount and currency come from transaction when it is given; otherwise from the
                // raw transaction data, scaled by the currency's precision; otherwise both stay
                // empty.
                string amount = "", currency = "";
                if (transaction != null)
                {
                    amount = transaction.Amount.ToString("0.00", CultureInfo.InvariantCulture);
                    currency = transaction.Currency;
                }
                else if (transactionData != null && isoCurrencies != null && !String.IsNullOrEmpty(transactionData.TransactionAmount))
                {
                    // An unknown TransactionCurrency code leaves amount and currency empty.
                    ISOCurrency isoCurrency = isoCurrencies.FirstOrDefault(c => c.ISOCode == transactionData.TransactionCurrency);
                    if (isoCurrency != null)
                    {
                        // E.g. TransactionAmount "000000001500" in a currency with Precision "2"
                        // becomes "15.00", paired with that currency's AlphaCode.
                        amount = FormatAmountFromISO(transactionData.TransactionAmount, int.Parse(isoCurrency.Precision), 12).ToString("0.00", CultureInfo.InvariantCulture);
                        currency = isoCurrency.AlphaCode;
                    }
                }
                CardAcceptorNameAndLocation merchant = transactionData == null || transactionData.MerchantDetails == null ? null : transactionData.MerchantDetails.CardAcceptorNameAndLocation;
                string cardNumber = transactionData == null ? null : transactionData.CardNumber;
                // Replace is literal and case-sensitive; placeholders missing from the template
                // are ignored, and a null additionalText removes {AdditionalText}. A card number
                // ending in 1234 fills {Last4} with "1234"; one shorter than four characters gives
                // "".
                text = text.Replace("{Amount}", amount).Replace("{Currency}", currency)
                    .Replace("{Merchant}", merchant == null ? "" : merchant.InstitutionMerchantNameConsumerName)
                    .Replace("{Country}", merchant == null ? "" : merchant.CountryName)
                    .Replace("{Last4}", String.IsNullOrEmpty(cardNumber) || cardNumber.Length < 4 ? "" : cardNumber.Substring(cardNumber.Length - 4))
                    .Replace("{AdditionalText}", additionalText);

                if (sendNotification)
                {
                    PushNotification push = new PushNotification()
                    {
                        UserID = user.UserID,
                        model = user.Model,
                        token = user.Token,
                        text = text,
                        flag = flag.ToString(),
                        MobileNo = user.MobileNo,
                        timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff")
                    };
                    // The text SendPush returns is only written to the log.
                    string pushResult = new PushNotificationMPService.MP().SendPush(push);
                    Log(session, user.UserID, "NotifyUser", "END", form, functionName, "Push", pushResult);
                }
            }
            catch (Exception ex)
            {
                // A null user throws on the DynamicText lookup and lands here, so the log then
                // records user 0.
                Log(session, user == null ? 0 : user.UserID, "NotifyUser", "ERROR", form, functionName, ex.Message);
            }
        }

        /// <summary>
        /// Inserts one ModuleNotification row and reports the outcome as text: "true" when a row
        /// was inserted, "false" when none was, "error" on any exception.
        /// </summary>
        public string pushBOModuleNotification(ModuleNotification notification)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("insert into ModuleNotification (module_name, subject, body, priority, date, isNotificationPopUp, isRead) values (@module_name, @subject, @body, @priority, @date, @isNotificationPopUp, @isRead)", con);
                    cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                    cmd.Parameters.AddWithValue("@subject", notification.subject);
                    cmd.Parameters.AddWithValue("@body", notification.body);
                    cmd.Parameters.AddWithValue("@priority", notification.priority);
                    // The date is stored as a yyyyMMddHHmmssfff string, not as a date value.
                    cmd.Parameters.AddWithValue("@date", notification.date.ToString("yyyyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@isNotificationPopUp", notification.isNotificationPopUp);
                    cmd.Parameters.AddWithValue("@isRead", notification.isRead);
                    return cmd.ExecuteNonQuery() > 0 ? "true" : "false";
                }
            }
            catch (Exception ex)
            {
                Log("", 0, "pushBOModuleNotification", "ERROR", ex.Message);
                return "error";
            }
        }

        /// <summary>
        /// Sends one message through SmtpClient set up from system.net/mailSettings. Returns true
        /// once Send completes and false on any error, which is logged with the subject.
        /// </summary>
        public bool SendNewMailReport(string to, string subject, string body, bool isBodyHtml, string attachmentPath, string cc, bool highPriority)
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    // Mono's SmtpClient reads the host but not the delivery method of system.net/mailSettings.
                    SmtpSection settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                    client.DeliveryMethod = settings.DeliveryMethod;
                    if (settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                        client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    // Addresses may be separated by ';' or ',', and empty pieces are skipped, e.g.
                    // "a@x;b@x," gives two recipients; a null to throws and returns false.
                    foreach (string address in to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        message.To.Add(address.Trim());
                    if (!String.IsNullOrEmpty(cc))
                        foreach (string address in cc.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                            message.CC.Add(address.Trim());
                    // The Attachment constructor opens the file, so a missing path throws before
                    // anything is sent.
                    if (!String.IsNullOrEmpty(attachmentPath))
                        message.Attachments.Add(new Attachment(attachmentPath));
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = isBodyHtml;
                    message.Priority = highPriority ? MailPriority.High : MailPriority.Normal;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("", 0, "SendNewMailReport", "ERROR", subject, ex.Message);
                return false;
            }
        }

        #endregion

        #region fees and transactions

        /// <summary>
        /// Hands the fee to FeesController with the channel name "CardPayment" and logs its
        /// serialised response; exceptions are only logged, and the caller gets no result.
        /// </summary>
        public void PushFee(PushFeeObj pushFeeObj)
        {
            try
            {
                FeesResponse<object> response = new FeesController().PushFee(pushFeeObj, "CardPayment");
                Log("CardPayment", 0, "PushFee", "END", "tranID", pushFeeObj.tranID.ToString(), "Returned", serializeToJSON(response));
            }
            catch (Exception ex)
            {
                Log("CardPayment", 0, "PushFee", "ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Mirrors PushFee for reversals, logging the transimId and the response.
        /// </summary>
        public void ReverseFee(ReverseFeeObj reverseFeeObj)
        {
            try
            {
                FeesResponse<object> response = new FeesController().ReverseFee(reverseFeeObj, "CardPayment");
                Log("CardPayment", 0, "ReverseFee", "END", "transimId", reverseFeeObj.transimId.ToString(), "Returned", serializeToJSON(response));
            }
            catch (Exception ex)
            {
                Log("CardPayment", 0, "ReverseFee", "ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Computes the commission from the merchant's MerchantSO row. It returns 0 when there is
        /// no row or the transaction date is outside the agreement, and the fixed Commission when
        /// isStaticCommission is true. Otherwise it returns Commission percent of CrAmount, capped
        /// by CommissionLimit when that is positive, and -1 on error.
        /// </summary>
        public decimal GetSpecificMerchantCommission(Transaction transaction)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("select Commission, CommissionLimit, isStaticCommission, CommissionAgreementEffectDate, CommissionExpiryDate from MerchantSO where MerchantID=@MerchantID", con);
                    cmd.Parameters.AddWithValue("@MerchantID", transaction.ReceiverID);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // Only the first MerchantSO row for the receiver is used.
                        if (!rdr.Read())
                            return 0;
                        string effectDate = rdr["CommissionAgreementEffectDate"].ToString();
                        string expiryDate = rdr["CommissionExpiryDate"].ToString();
                        string transactionDate = transaction.TimeStampCreated.ToString("yyyyMMdd");
                        // Dates compare as text, so the columns must hold yyyyMMdd strings like
                        // transactionDate; both bounds are inclusive, and an empty bound leaves
                        // that side open.
                        if ((effectDate != "" && String.CompareOrdinal(transactionDate, effectDate) < 0) || (expiryDate != "" && String.CompareOrdinal(transactionDate, expiryDate) > 0))
                            return 0;
                        decimal commission = decimal.Parse(rdr["Commission"].ToString());
                        if (bool.Parse(rdr["isStaticCommission"].ToString()))
                            return commission;
                        decimal commissionLimit = decimal.Parse(rdr["CommissionLimit"].ToString());
                        // Math.Round rounds halves to even here. E.g. CrAmount 250.00 at
                        // Commission 1.5 gives 3.75; with CommissionLimit 3 the result is 3, and
                        // with limit 0 it stays 3.75.
                        decimal amount = Math.Round(transaction.CrAmount * commission / 100, 2);
                        return commissionLimit > 0 ? Math.Min(amount, commissionLimit) : amount;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("", 0, "GetSpecificMerchantCommission", "ERROR", ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Sends a plain-text alert to emailsToAlert naming the user, transaction type, merchant
        /// and local time, with no attachment or CC and normal priority.
        /// </summary>
        public void ValidateCashouts(int userID, string merchantName, string transactionType)
        {
            try
            {
                SendNewMailReport(emailsToAlert, "Card cash-out: " + transactionType,
                    "UserID: " + userID + "\r\nTransaction type: " + transactionType + "\r\nMerchant: " + merchantName + "\r\nDate&Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    false, "", "", false);
            }
            catch (Exception ex)
            {
                Log("", userID, "ValidateCashouts", "ERROR", ex.Message);
            }
        }

        #endregion

        #region cards and the card processor

        /// <summary>
        /// Chooses an action for each card, records it in User_Cards_Requests, then writes all
        /// actions to CS_&lt;timestamp&gt;.txt in the CSFileFolder setting, returning "success" or
        /// the exception message. Rows are inserted one by one with no transaction, so a failure
        /// partway keeps the earlier rows and writes no file.
        /// </summary>
        public string WriteCSFile(List<UserCard> userCards, int cardStatus)
        {
            try
            {
                string now = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                StringBuilder lines = new StringBuilder();
                using (SqlConnection con = new SqlConnection(conString))
                {
                    con.Open();
                    foreach (UserCard card in userCards)
                    {
                        // Pending cards are only activated, and only for cardStatus 0. Other cards
                        // are blocked for cardStatus 0 or 1 and get ResetPIN for any other value.
                        // E.g. a Pending card with cardStatus 1 is skipped, and an Active card
                        // with cardStatus 2 gets ResetPIN.
                        string action = card.Status == "Pending" ? (cardStatus == 0 ? "Activate" : null)
                            : (cardStatus == 0 || cardStatus == 1 ? "Block" : "ResetPIN");
                        if (action == null)
                            continue;
                        // Each file line is account number;card ID;product reference;action.
                        lines.AppendLine(card.CSC_AcctNumber + ";" + card.CardID + ";" + card.ProductReference + ";" + action);
                        SqlCommand cmd = new SqlCommand("insert into User_Cards_Requests (UserID, Event, CardID, Status, DateRequested, ProductReference, ChannelID, DateCreated) values (@UserID, @Event, @CardID, @Status, @DateRequested, @ProductReference, @ChannelID, @DateCreated)", con);
                        cmd.Parameters.AddWithValue("@UserID", card.UserID);
                        cmd.Parameters.AddWithValue("@Event", action);
                        cmd.Parameters.AddWithValue("@CardID", card.CardID);
                        cmd.Parameters.AddWithValue("@Status", "Requested");
                        // Characters 2 to 13 of the yyyyMMddHHmmssfff stamp give yyMMddHHmmss,
                        // dropping the century and the milliseconds.
                        cmd.Parameters.AddWithValue("@DateRequested", now.Substring(2, 12));
                        cmd.Parameters.AddWithValue("@ProductReference", card.ProductReference);
                        cmd.Parameters.AddWithValue("@ChannelID", 7);
                        cmd.Parameters.AddWithValue("@DateCreated", now);
                        cmd.ExecuteNonQuery();
                    }
                }
                string folder = Setting("CSFileFolder");
                Directory.CreateDirectory(folder);
                // The file is written even when no card produced a line, giving an empty file.
                File.WriteAllText(Path.Combine(folder, "CS_" + now + ".txt"), lines.ToString());
                return "success";
            }
            catch (Exception ex)
            {
                Log("", 0, "WriteCSFile", "ERROR", ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns CardNumber for an active card linked to one of the user's wallets. It returns ""
        /// when none is found or on error; with several active cards, the query does not fix which
        /// one comes back.
        /// </summary>
        public string getCardNumber(int userID)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand("select top 1 uc.CardNumber from wallets w inner join User_Cards uc on uc.AcctNo = w.AcctNo where w.UserID=@UserID and uc.Status='Active'", con);
                    cmd.Parameters.AddWithValue("@UserID", userID);
                    object result = cmd.ExecuteScalar();
                    return result == null || result == DBNull.Value ? "" : result.ToString();
                }
            }
            catch (Exception ex)
            {
                Log("", userID, "getCardNumber", "ERROR", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Records a PIN change in two steps. With no new PIN, it inserts a pending row holding the
        /// old PIN. With a new PIN, it completes the newest matching pending row for the same user,
        /// card and old PIN, or inserts a complete row if none exists. Returns the affected row
        /// count, or 0 on error.
        /// </summary>
        public int UpdateCardPinToDB(int userID, string encCardNumber, string encCurrentPin, string encNewPin)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conString))
                {
                    con.Open();
                    SqlCommand cmd = new SqlCommand() { Connection = con };
                    cmd.Parameters.AddWithValue("@UserID", userID);
                    cmd.Parameters.AddWithValue("@CardNumber", encCardNumber);
                    cmd.Parameters.AddWithValue("@OldPin", encCurrentPin);
                    // Completion overwrites DateCreated, so the column holds the time of the
                    // latest step.
                    cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmss"));
                    if (String.IsNullOrEmpty(encNewPin))
                    {
                        cmd.CommandText = "insert into User_CardPIN (UserID, CardNumber, OldPin, NewPIN, DateCreated) values (@UserID, @CardNumber, @OldPin, NULL, @DateCreated)";
                        return cmd.ExecuteNonQuery();
                    }
                    cmd.Parameters.AddWithValue("@NewPIN", encNewPin);
                    // max(ID) picks the most recent pending row, so older pending rows for the
                    // same card and old PIN stay untouched.
                    cmd.CommandText = "update User_CardPIN set NewPIN=@NewPIN, DateCreated=@DateCreated where ID = (select max(ID) from User_CardPIN where UserID=@UserID and CardNumber=@CardNumber and OldPin=@OldPin and NewPIN is null)";
                    int rows = cmd.ExecuteNonQuery();
                    if (rows == 0)
                    {
                        cmd.CommandText = "insert into User_CardPIN (UserID, CardNumber, OldPin, NewPIN, DateCreated) values (@UserID, @CardNumber, @OldPin, @NewPIN, @DateCreated)";
                        rows = cmd.ExecuteNonQuery();
                    }
                    return rows;
                }
            }
            catch (Exception ex)
            {
                Log("", userID, "UpdateCardPinToDB", "ERROR", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Under tokenLock, requests a client-credentials token from the production or test token
        /// URL chosen by isProduction, then stores the token and its expiry. Any status other than
        /// 200 OK throws, and getExistingToken catches that.
        /// </summary>
        public void createAPIToken()
        {
            lock (tokenLock)
            {
                RestAPIRequest request = new RestAPIRequest()
                {
                    methodType = "POST",
                    URL = isProduction ? Setting("PRODUCTION_CSC_TOKEN_URL") : Setting("CSC_TOKEN_URL"),
                    contentType = "application/x-www-form-urlencoded",
                    body = "grant_type=client_credentials&client_id=" + Uri.EscapeDataString(Setting("CSC_CLIENT_ID")) + "&client_secret=" + Uri.EscapeDataString(Setting("CSC_CLIENT_SECRET")),
                    headers = new Dictionary<string, string>()
                };
                callWebService(ref request);
                if (request.httpStatusCode != HttpStatusCode.OK)
                    throw new Exception("Token request failed: " + request.httpStatus);
                Token token = deserializeJSON<Token>(request.response);
                // expires_in counts seconds from now, e.g. "3600" sets the expiry one hour ahead;
                // a missing or non-numeric value throws.
                tokenExpiry = DateTime.Now.AddSeconds(int.Parse(token.expires_in));
                APIToken = token;
            }
        }

        /// <summary>
        /// Fetches a token only when none is held or the old one has expired. The check runs
        /// outside tokenLock, so concurrent callers may each fetch a token in turn. On failure
        /// APIToken becomes null, so callers must check it afterwards.
        /// </summary>
        public void getExistingToken()
        {
            try
            {
                if (APIToken == null || DateTime.Now >= tokenExpiry)
                    createAPIToken();
            }
            catch (Exception ex)
            {
                APIToken = null;
                Log("", 0, "getExistingToken", "ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Sends the request that request describes and writes the status code, status text and
        /// body back into it. Error responses are read like successes; a failure with no response
        /// leaves only httpStatus set, holding the exception message.
        /// </summary>
        public void callWebService(ref RestAPIRequest request)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(request.URL);
                webRequest.Method = request.methodType;
                webRequest.ContentType = request.contentType;
                if (request.headers != null)
                    foreach (KeyValuePair<string, string> header in request.headers)
                        webRequest.Headers[header.Key] = header.Value;
                // The body is written only when non-empty, and before GetResponse, since the
                // request stream must be complete before the response is read.
                if (!String.IsNullOrEmpty(request.body))
                {
                    byte[] body = Encoding.UTF8.GetBytes(request.body);
                    using (Stream stream = webRequest.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                HttpWebResponse webResponse;
                try
                {
                    webResponse = (HttpWebResponse)webRequest.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    webResponse = (HttpWebResponse)ex.Response;
                }
                using (webResponse)
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    request.httpStatusCode = webResponse.StatusCode;
                    request.httpStatus = webResponse.StatusDescription;
                    request.response = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                request.httpStatus = ex.Message;
                Log("", 0, "callWebService", "ERROR", request.URL, ex.Message);
            }
        }

        #endregion
    }
}
