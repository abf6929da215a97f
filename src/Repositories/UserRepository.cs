/*
 * Reads user, card, wallet and balance data from SQL Server and returns it as a formatted string,
 * a User object or a database verdict. Each public method builds its own SqlConnection from the
 * connection string captured at construction, opens it, runs a stored procedure or a parameterized
 * query, and reads the rows. It closes the connection before it builds the result, and again in
 * finally if an exception left it open. Logging goes through Global's Log, with the Session
 * property as the first argument; some entries depend on isTrace and some are always written.
 * Exceptions are caught and turned into "error" or null rather than rethrown, so callers must
 * check for those values.
 */
using System;
using System.Data.SqlClient;
using velvoVel.Models;
using velvoVel.Common;
using System.Data;

namespace velvoVel.Repositories
{
    /// <summary>
    /// The constructor only copies the connection string, so each instance is cheap to make; every
    /// query opens and closes its own connection.
    /// </summary>
    public class UserRepository
    {
        /// <summary>
        /// Copied once in the constructor, so if Global later changes its connection string,
        /// repositories that already exist keep the old value.
        /// </summary>
        string conString;
        /// <summary>
        /// Passed as the first argument to every log call and never assigned inside this class, so
        /// callers set it beforehand to tie the log entries to a session.
        /// </summary>
        public String Session { get; set; }
        public UserRepository()
        {
            conString = Global.getInstance().conString;
        }

        /// <summary>
        /// Keeps only the last four characters behind "****"; for example "4111111111111111"
        /// becomes "****1111". A null or empty value, or one of four characters or fewer, gives
        /// "****" alone, so a short value is never logged whole.
        /// </summary>
        private static string MaskCardNumber(string cardNumber)
        {
            if (String.IsNullOrEmpty(cardNumber) || cardNumber.Length <= 4)
            {
                return "****";
            }
            return "****" + cardNumber.Substring(cardNumber.Length - 4);
        }

        /// <summary>
        /// GetUserBalance
        /// </summary>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public string getUserBalance(int UserID)
        {
            // Declared outside the try so that finally can still reach the connection and close it
            // when an exception is thrown partway through.
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                // Stays empty when the procedure returns no rows, which callers can tell apart
                // from the "error" returned by the catch.
                string returnedResult = "";
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "getUserBalance", "Start",
                        "UserID", UserID.ToString()
                    );
                }

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    // Close Connection
                    conn.Close();
                }

                // Open DB connection
                if (Global.getInstance().isTrace)
                {
                    // "Opened" is logged before Open is called, so if Open fails this entry is
                    // followed by an Error entry rather than a successful query.
                    Global.getInstance().Log(Session, UserID, "getUserBalance", "DBConnection", "State", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                // The stored procedure GetUserBalanceNew takes only @UserID and is expected to
                // return Balance, HeldBalance and CreditLimit columns.
                cmd.CommandText = "GetUserBalanceNew";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                // These defaults are logged unchanged when no row comes back, but they do not
                // reach the result, because count stays 0.
                decimal userBalance = 0;
                decimal heldBalance = 0;
                decimal creditLimit = 0;
                rdr = cmd.ExecuteReader();
                int count = 0;
                if (rdr.HasRows)
                {
                    // Each row overwrites the three values, so if there are several rows the last
                    // one wins, and count records how many were read.
                    while (rdr.Read())
                    {
                        count++;
                        // Parsing goes through ToString, so a NULL column becomes "" and
                        // Decimal.Parse throws; the catch then turns this into the "error" result.
                        userBalance = Decimal.Parse(rdr["Balance"].ToString());
                        heldBalance = Decimal.Parse(rdr["HeldBalance"].ToString());
                        creditLimit = Decimal.Parse(rdr["CreditLimit"].ToString());
                    }
                }

                // The connection is closed as soon as reading ends, before the result is built and
                // logged, which keeps the connection open for as short a time as possible.
                conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "getUserBalance", "DBConnection", "State", "Closed");
                }

                if (count >= 1)
                {
                    // The order is balance, credit limit, held balance, which differs from the
                    // order the variables are declared in, and each is formatted with two decimals
                    // in the current culture. Example: balance 150.5, credit limit 0 and held 20
                    // give "150.50!#!0.00!#!20.00".
                    returnedResult = userBalance.ToString("0.00") + "!#!" + creditLimit.ToString("0.00") + "!#!" + heldBalance.ToString("0.00");
                }
                else
                {
                    returnedResult = "";
                }

                // Unlike the Start entry, this End entry is written whether or not isTrace is set.
                Global.getInstance().Log(Session, UserID, "getUserBalance", "End",
                    "RowsCount", count.ToString(),
                    "userBalance", userBalance.ToString(),
                    "heldBalance", heldBalance.ToString(),
                    "creditLimit", creditLimit.ToString(),
                    "returned balance", returnedResult
                );

                return returnedResult;
            }
            catch (Exception ex)
            {
                // Errors from this method are logged under the name "GetBalance", not
                // "getUserBalance", so log searches for its failures must use that name.
                Global.getInstance().Log(Session, UserID, "GetBalance", "Error",
                    "Exception Message", ex.Message
                );
                // Callers must distinguish three outcomes: "error" here, an empty string for no
                // row, and the "!#!"-separated triple.
                return "error";
            }
            finally
            {
                // On the normal path the connection is already closed, so this only acts when an
                // exception was thrown after Open.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Get User
        /// </summary>
        /// <param name="CardNumber"></param>
        /// <param name="AcctNo"></param>
        /// <param name="searchByCard"></param>
        /// <returns></returns>
        public User GetUser(string CardNumber, string AcctNo, bool searchByCard)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            string query = "";
            string returned = "";
            try
            {
                // Log Function Start
                if (Global.getInstance().isTrace)
                {
                    // The card number is masked before it is logged, so only its last four digits
                    // reach the log.
                    Global.getInstance().Log(Session, 0, "GetUser", "Start",
                        "CardNumber", MaskCardNumber(CardNumber),
                        "AcctNo", AcctNo,
                        "searchByCard", searchByCard.ToString()
                    );
                }

                cmd = new SqlCommand();
                conn = new SqlConnection(conString);

                // The same AES helper encrypts the card number used as the lookup key and decrypts
                // the ActiveCardNumber column read back.
                AESEncDecryption aes = new AESEncDecryption();

                // Using Card number
                if (!searchByCard)
                {
                    // When searchByCard is false, only active cards match, and a null or empty
                    // AcctNo drops the account filter so that the card number alone decides the
                    // row.
                    if (String.IsNullOrEmpty(AcctNo))
                    {
                        // Joins user, wallet and active card. IsAllowCardEmails is 'False' when an
                        // active Users_NotificationException row exists for the 'Card Emails'
                        // type, and 'True' otherwise. ActiveCardNumber is a scalar subquery, so an
                        // account with more than one active card makes SQL Server raise an error,
                        // which the catch turns into a null return.
                        query = "Select uc.CardID,uc.ECommFrequency_Occurences,uc.ECommFNSFrequency_Occurences,uc.ECommFrequency_Hours,uc.ECommFNSFrequency_Hours,uc.ProductReference,uc.AllowATM, uc.AllowPOS,um.AppVersion, uc.AllowOnline, \r\nuc.AllowInternational, uc.Stopped, uc.AllowLimit, uc.AllowLocal, uc.LimitAmount,um.UserID, um.MobileNo,um.MobileNo, uw.AllowSuppCashWithdrawal,\r\num.Token, um.Model,uw.MaxBalanceAmount,uw.AcctNo,um.isMBUser, uw.Number as WalletNumber,um.fname,um.lname,\r\num.isLatinText, uc.status as CardStatus, coalesce((select CardNumber from user_cards where acctno= uw.acctno and status='Active'),'') as ActiveCardNumber,\r\num.email as Email, (case when exists (select id from Users_NotificationException where Flag = (select typeID from Notifications_type where Description = 'Card Emails') and UserID= um.UserID and status='Active')\r\n                                    then 'False'\r\n                                    else 'True' end )  as IsAllowCardEmails, um.isEmailValid\r\n                            from user_master um \r\n                            inner join wallets uw on uw.UserID=um.UserID                                                                       \r\n                            inner join User_Cards uc on uc.AcctNo=uw.AcctNo and uc.Status='Active' \r\n                            where uc.CardNumber = @CardNumber";
                        cmd.CommandText = query;

                        cmd.Parameters.Clear();
                        // The lookup compares encrypted values, so stored card numbers must have
                        // been encrypted with the same key, and the match only works if equal
                        // inputs give equal ciphertext.
                        cmd.Parameters.AddWithValue("@CardNumber", aes.AesEncryptString(CardNumber, Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY));
                    }
                    else
                    {
                        // Same columns as the query above, with an extra filter on AcctNo so that
                        // the card must also belong to the given account.
                        query = "Select  uc.CardID,uc.ECommFrequency_Occurences,uc.ECommFNSFrequency_Occurences,uc.ECommFrequency_Hours,uc.ECommFNSFrequency_Hours,uc.ProductReference,uc.AllowATM, uc.AllowPOS,um.AppVersion, uc.AllowOnline, uc.AllowInternational, \r\nuc.Stopped, uc.AllowLimit, uc.AllowLocal, uc.LimitAmount,um.UserID, um.MobileNo,um.MobileNo, um.Token, um.Model,uw.MaxBalanceAmount,uw.AcctNo,um.isMBUser, uw.AllowSuppCashWithdrawal,\r\nuw.Number as WalletNumber,um.fname,um.lname,um.isLatinText, uc.status as CardStatus, coalesce((select CardNumber from user_cards where acctno= uw.acctno and status='Active'),'') as ActiveCardNumber,\r\num.email as Email, (case when exists (select id from Users_NotificationException where Flag = (select typeID from Notifications_type where Description = 'Card Emails') and UserID= um.UserID and status='Active')\r\n                                    then 'False'\r\n                                    else 'True' end )  as IsAllowCardEmails, um.isEmailValid\r\n                            from user_master um\r\n                       inner join wallets uw on uw.UserID=um.UserID                        \r\n                       inner join User_Cards uc on uc.AcctNo=uw.AcctNo and uc.Status='Active' \r\n                       where uc.CardNumber = @CardNumber and uc.AcctNo=@AcctNo";
                        cmd.CommandText = query;

                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@CardNumber", aes.AesEncryptString(CardNumber, Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY));
                        cmd.Parameters.AddWithValue("@AcctNo", AcctNo);
                    }
                }
                else // using card acctNo
                {
                    // With searchByCard true, the User_Cards join has no Status='Active'
                    // condition, so an inactive card still matches when both the card number and
                    // the account agree.
                    query = "Select uc.CardID,uc.ECommFrequency_Occurences,uc.ECommFNSFrequency_Occurences,uc.ECommFrequency_Hours,uc.ECommFNSFrequency_Hours,uc.ProductReference,uc.AllowATM, uc.AllowPOS,um.AppVersion, uc.AllowOnline, uc.AllowInternational, uc.Stopped, \r\nuc.AllowLimit, uc.AllowLocal, uc.LimitAmount,um.UserID, um.MobileNo,um.MobileNo, um.Token, um.Model,uw.MaxBalanceAmount,uw.AcctNo,um.isMBUser, uw.AllowSuppCashWithdrawal,\r\nuw.Number as WalletNumber,um.fname,um.lname,um.isLatinText, uc.status as CardStatus, coalesce((select CardNumber from user_cards where acctno= uw.acctno and status='Active'),'') as ActiveCardNumber,\r\num.email as Email , (case when exists (select id from Users_NotificationException where Flag = (select typeID from Notifications_type where Description = 'Card Emails') and UserID= um.UserID and status='Active')\r\n                                    then 'False'\r\n                                    else 'True' end )  as IsAllowCardEmails, um.isEmailValid\r\n                        from user_master um \r\n                     inner join wallets uw on uw.UserID=um.UserID                      \r\n                     inner join User_Cards uc on uc.AcctNo=uw.AcctNo \r\n                     where uc.CardNumber = @CardNumber and uc.AcctNo=@AcctNo";
                    cmd.CommandText = query;

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@CardNumber", aes.AesEncryptString(CardNumber, Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY));
                    cmd.Parameters.AddWithValue("@AcctNo", AcctNo);
                }

                // The connection is attached only after one of the three queries has been chosen
                // and its parameters filled.
                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    // Close Connection
                    conn.Close();
                }

                // Open DB connection
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "DBConnection", "State", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                SqlDataReader rdr = cmd.ExecuteReader();

                int count = 0;

                // Stays null when the query returns no rows, and that null is what the method
                // returns for an unknown card.
                User user = null;
                if (rdr.HasRows)
                {
                    // A single User is reused for every row, so when several rows match, its
                    // fields hold the last row's values; the count check below then discards it.
                    user = new User();
                    while (rdr.Read())
                    {
                        // Each column falls back to a default on DBNull: 0 for numbers, "" for
                        // strings and false for flags. A non-null value that is not in integer
                        // form makes int.Parse throw, and the whole call returns null.
                        user.UserID = rdr["UserID"] == DBNull.Value ? 0 : int.Parse(rdr["UserID"].ToString());
                        user.AcctNo = rdr["AcctNo"] == DBNull.Value ? 0 : int.Parse(rdr["AcctNo"].ToString());
                        user.WalletNumber = rdr["WalletNumber"] == DBNull.Value ? "" : rdr["WalletNumber"].ToString();
                        user.MobileNo = rdr["MobileNo"] == DBNull.Value ? "" : rdr["MobileNo"].ToString();
                        user.FName = rdr["FName"] == DBNull.Value ? "" : rdr["FName"].ToString();
                        user.LName = rdr["LName"] == DBNull.Value ? "" : rdr["LName"].ToString();
                        user.isLatinText = rdr["isLatinText"] == DBNull.Value ? 0 : int.Parse(rdr["isLatinText"].ToString());
                        user.Model = rdr["Model"] == DBNull.Value ? "" : rdr["Model"].ToString();
                        user.isMBUser = rdr["isMBUser"] == DBNull.Value ? 0 : int.Parse(rdr["isMBUser"].ToString());
                        user.CardID = rdr["CardID"] == DBNull.Value ? 0 : int.Parse(rdr["CardID"].ToString());
                        user.Token = rdr["Token"] == DBNull.Value ? "" : rdr["Token"].ToString();
                        user.ProductReference = rdr["ProductReference"] == DBNull.Value ? "" : rdr["ProductReference"].ToString();
                        // A SQL bit arrives as a bool whose ToString is "True" or "False", and
                        // bool.Parse accepts both; the IsAllowCardEmails CASE yields the same two
                        // strings.
                        user.AllowATM = rdr["AllowATM"] != DBNull.Value && bool.Parse(rdr["AllowATM"].ToString());
                        user.AllowOnline = rdr["AllowOnline"] != DBNull.Value && bool.Parse(rdr["AllowOnline"].ToString());
                        user.AllowInternational = rdr["AllowInternational"] != DBNull.Value && bool.Parse(rdr["AllowInternational"].ToString());
                        user.AllowLocal = rdr["AllowLocal"] != DBNull.Value && bool.Parse(rdr["AllowLocal"].ToString());
                        user.AllowLimit = rdr["AllowLimit"] != DBNull.Value && bool.Parse(rdr["AllowLimit"].ToString());
                        user.AllowPOS = rdr["AllowPOS"] != DBNull.Value && bool.Parse(rdr["AllowPOS"].ToString());
                        user.AppVersion = rdr["AppVersion"] == DBNull.Value ? "" : rdr["AppVersion"].ToString();
                        user.Stopped = rdr["Stopped"] != DBNull.Value && bool.Parse(rdr["Stopped"].ToString());
                        user.LimitAmount = rdr["LimitAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["LimitAmount"].ToString());
                        user.MaxBalanceAmount = rdr["MaxBalanceAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxBalanceAmount"].ToString());
                        user.CardStatus = rdr["CardStatus"] == DBNull.Value ? "" : rdr["CardStatus"].ToString();
                        // The query's coalesce turns a missing active card into an empty string
                        // rather than DBNull, so the decrypt call is reached even when the account
                        // has no active card.
                        user.ActiveCardNumber = rdr["ActiveCardNumber"] == DBNull.Value ? "" : aes.AesDecryptString(rdr["ActiveCardNumber"].ToString(), Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY);
                        user.Email = rdr["Email"] == DBNull.Value ? "" : rdr["Email"].ToString();
                        user.IsAllowCardEmails = rdr["IsAllowCardEmails"] != DBNull.Value && bool.Parse(rdr["IsAllowCardEmails"].ToString());
                        user.isEmailValid = rdr["isEmailValid"] != DBNull.Value && bool.Parse(rdr["isEmailValid"].ToString());
                        user.AllowSuppCashWithdrawal = rdr["AllowSuppCashWithdrawal"] != DBNull.Value && bool.Parse(rdr["AllowSuppCashWithdrawal"].ToString());
                        user.ECommFrequency_Occurences = rdr["ECommFrequency_Occurences"] == DBNull.Value ? 0 : int.Parse(rdr["ECommFrequency_Occurences"].ToString());
                        user.ECommFNSFrequency_Occurences = rdr["ECommFNSFrequency_Occurences"] == DBNull.Value ? 0 : int.Parse(rdr["ECommFNSFrequency_Occurences"].ToString());
                        user.ECommFrequency_Hours = rdr["ECommFrequency_Hours"] == DBNull.Value ? 0 : int.Parse(rdr["ECommFrequency_Hours"].ToString());
                        user.ECommFNSFrequency_Hours = rdr["ECommFNSFrequency_Hours"] == DBNull.Value ? 0 : int.Parse(rdr["ECommFNSFrequency_Hours"].ToString());

                        count++;
                    }
                }

                conn.Close();
                // Log DB Connection
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "DBConnection", "State", "Closed");
                }

                // More than one row is treated like no row: the user is set to null, and only the
                // logged text tells the two cases apart.
                if (count > 1)
                {
                    returned = "Null, More than 1 row returned";
                    user = null;
                }
                else if (count == 1)
                {
                    // The decrypted number is masked only while the JSON for the log is built,
                    // then restored, so the log shows "****1234" while the caller gets the full
                    // number. Moving the restore before the serialize would put the full card
                    // number in the log.
                    string activeCardNumber = user.ActiveCardNumber;
                    user.ActiveCardNumber = MaskCardNumber(activeCardNumber);
                    returned = Global.getInstance().serializeToJSON(user);
                    user.ActiveCardNumber = activeCardNumber;
                }
                else
                {
                    returned = "Null, User Not Found";
                    user = null;
                }

                // Log Function End
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "End", "Returned", returned);
                }
                return user;
            }
            catch (Exception ex)
            {
                // No user is known at this point, so errors are logged against user 0.
                Global.getInstance().Log(Session, 0, "GetUser", "Error",
                    "Exception Message", ex.Message
                );
                // Any exception returns null, the same value as "not found", so callers cannot
                // tell the two apart from the return value alone.
                return null;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Get User
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public User GetUser(int userID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            string query = "";
            string returned = "";
            try
            {
                // Log Function Start
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "Start",
                        "UserId", userID.ToString()
                    );
                }

                cmd = new SqlCommand();
                conn = new SqlConnection(conString);

                AESEncDecryption aes = new AESEncDecryption();

                // A narrower lookup: only identity, wallet number, names, status and isMBUser are
                // read, so card and permission fields keep the User defaults. The inner join on
                // wallets means a user without a wallet row is reported as not found.
                query = "Select um.UserID, um.MobileNo, uw.Number as WalletNumber,um.fname,um.lname, um.status, um.isMBUser  from user_master um inner join wallets uw on uw.UserID=um.UserID where um.UserId = @UserId";
                cmd.CommandText = query;

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserId", userID);

                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    // Close Connection
                    conn.Close();
                }

                // Open DB connection
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "DBConnection", "State", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                SqlDataReader rdr = cmd.ExecuteReader();

                int count = 0;

                User user = null;
                if (rdr.HasRows)
                {
                    user = new User();
                    while (rdr.Read())
                    {
                        // Status is set only by this overload; the card-based lookup leaves it
                        // unset.
                        user.UserID = rdr["UserID"] == DBNull.Value ? 0 : int.Parse(rdr["UserID"].ToString());
                        user.isMBUser = rdr["isMBUser"] == DBNull.Value ? 0 : int.Parse(rdr["isMBUser"].ToString());
                        user.WalletNumber = rdr["WalletNumber"] == DBNull.Value ? "" : rdr["WalletNumber"].ToString();
                        user.MobileNo = rdr["MobileNo"] == DBNull.Value ? "" : rdr["MobileNo"].ToString();
                        user.FName = rdr["FName"] == DBNull.Value ? "" : rdr["FName"].ToString();
                        user.LName = rdr["LName"] == DBNull.Value ? "" : rdr["LName"].ToString();
                        user.Status = rdr["status"] == DBNull.Value ? "" : rdr["status"].ToString();

                        count++;
                    }
                }

                conn.Close();
                // Log DB Connection
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "DBConnection", "State", "Closed");
                }

                // A user with more than one wallet row produces several rows and is returned as
                // null, the same as a duplicate user.
                if (count > 1)
                {
                    returned = "Null, More than 1 row returned";
                    user = null;
                }
                else if (count == 1)
                {
                    // No card number is read here, so the user is serialized for the log without
                    // any masking step.
                    returned = Global.getInstance().serializeToJSON(user);
                }
                else
                {
                    returned = "Null, User Not Found";
                    user = null;
                }

                // Log Function End
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetUser", "End", "Returned", returned);
                }
                // The caller receives a User whose non-selected fields are defaults, so it must
                // not rely on card flags from this overload.
                return user;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, 0, "GetUser", "Error",
                    "Exception Message", ex.Message
                );
                return null;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Verify if the payer is eligible to conduct any transaction.
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="Amount"></param>
        /// <param name="TransactionType"></param>
        /// <param name="Country2DAlphaCode"></param>
        /// <param name="MCC"></param>
        /// <param name="CardID"></param>
        /// <param name="MerchantName"></param>
        /// <returns>The result returned by the database check, or "error".</returns>
        public string CheckPayerLimit(int UserID, decimal Amount, string TransactionType, string Country2DAlphaCode, string MCC, int CardID, string MerchantName)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            string returned = "";
            try
            {
                if (Global.getInstance().isTrace)
                {
                    // MerchantName is passed to the procedure but is not part of this Start entry.
                    Global.getInstance().Log(Session, UserID, "CheckPayerLimit", "Start",
                        "UserID", UserID.ToString(),
                        "Amount", Amount.ToString(),
                        "TransactionType", TransactionType,
                        "Country2DAlphaCode", Country2DAlphaCode,
                        "MCC", MCC,
                        "CardID", CardID.ToString()
                    );
                }

                cmd = new SqlCommand();
                conn = new SqlConnection(conString);

                // The eligibility decision itself is made by the CheckPayerLimit stored procedure;
                // this method only passes the inputs in and relays the Result column back.
                cmd.CommandText = "CheckPayerLimit";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@TransactionType", TransactionType);
                cmd.Parameters.AddWithValue("@Amount", Amount);
                // ChannelID is fixed at 7 for every call made through this method, whatever the
                // caller passes.
                cmd.Parameters.AddWithValue("@ChannelID", 7);
                cmd.Parameters.AddWithValue("@Country2DAlphaCode", Country2DAlphaCode);
                cmd.Parameters.AddWithValue("@MCC", MCC);
                cmd.Parameters.AddWithValue("@MerchantName", MerchantName);
                cmd.Parameters.AddWithValue("@CardID", CardID);

                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    // Close Connection
                    conn.Close();
                }

                // Open DB connection
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "CheckPayerLimit", "DBConnection", "State", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                SqlDataReader rdr = cmd.ExecuteReader();
                 
                if (rdr.HasRows)
                {
                    // If several rows come back, the last Result wins. No rows, or a NULL Result,
                    // leaves the return value as "".
                    while (rdr.Read())
                    {
                        returned = rdr["Result"] == DBNull.Value ? "" : rdr["Result"].ToString();
                    }
                }

                conn.Close();
                // Log DB Connection
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "CheckPayerLimit", "DBConnection", "State", "Closed");
                }

                // This END entry is always written and, like the connection entries, uses user 0
                // rather than UserID, so filtering the log by the payer's ID finds only the Start
                // entry.
                Global.getInstance().Log(Session, 0, "CheckPayerLimit", "END",
                        "Result", returned
                    );

                return returned;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, 0, "CheckPayerLimit", "Error",
                    "Exception Message", ex.Message
                );
                // Callers must treat "error" here separately from "" and from whatever values the
                // procedure itself returns in Result.
                return "error";
            }
            finally
            {
                // Only acts if an exception was thrown after Open; on the normal path the
                // connection was already closed above.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
    }
}
