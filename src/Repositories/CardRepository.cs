/*
 * Handles a user's wallet cards against SQL Server and a remote PIN service. processCard is the
 * main entry. It sorts the caller's card list, classifies it with calculateCardCombination and
 * looks up blocked cards with getAllUserBlockedCards. Depending on the case it checks the CVC
 * (verifyCVC, getCVCValidation), checks earlier PIN requests and computes waiting hours, then
 * writes the card-system file through Global. UpdateCardStatus then commits the status change in
 * one transaction. Separate helpers check eligibility, change a PIN through a REST call carrying
 * 3DES-encrypted PIN blocks, and keep a per-card merchant blacklist. The only shared state is the
 * connection string and the Session tag. Each database helper opens its own connection, and every
 * outcome is reported as a Response flag or a marker string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using velvoVel.Common;
using velvoVel.Models;
using velvoVel.Model;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;

namespace velvoVel.Repositories
{
    /// <summary>
    /// Repository whose instance state is only the connection string, read once, and the Session
    /// tag that callers may set for logging. One instance can run several calls in turn, because
    /// each database method builds and opens a fresh SqlConnection, uses it, and closes it again.
    /// Results come back as a Response carrying FlagCode and GlobalCode (1 on the error paths), or
    /// as plain strings such as "YES", "NO", "True", "False" and "error", or as null. Callers must
    /// check for those markers rather than expect exceptions.
    /// </summary>
    public class CardRepository
    {

        /// <summary>
        /// Copied from the Global singleton in the constructor. If Global's value is reassigned
        /// later, an existing instance keeps the old string, and every connection it opens uses
        /// that copy.
        /// </summary>
        private string conString;

        /// <summary>
        /// Tag passed as the first argument of Global's Log calls in the methods that log with it.
        /// Several methods (UpdateCardPin, getHolidays, the PIN-request checks) pass an empty
        /// string instead, so their log lines carry no session whatever is set here.
        /// </summary>
        public string Session { get; set; }

        

        public CardRepository()
        {
            // Reads the singleton once. If Global has not been set up so that getInstance returns
            // an object, construction throws before any method can run.
            conString = Global.getInstance().conString;
        }

        /// <summary>
        /// Writes a card status change chosen by CardCase (from calculateCardCombination) and
        /// CardStatus inside one named transaction, and commits only if the update touched the
        /// expected number of rows. UserCardLst must be in the order processCard gives it: for case
        /// 1, index 0 is the "SKVICRD1" card and index 1 the "SKPHCRD1" card. Outcomes: flag 41 for
        /// a combination it does not handle, 42 for a row-count mismatch that was rolled back, 43
        /// for exceptions, 6 for success, and 59 for a committed activation whose "SKPHCRD1" card
        /// has no PassCode.
        /// </summary>
        public Response UpdateCardStatus(int UserID,List<UserCard> UserCardLst, int CardCase, int CardStatus,string CVC)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            Response response = new Response();
            string returnResult = "";
            // Created on the open connection below and attached to cmd, so all statements of the
            // chosen branch run inside it. Commit or Rollback is decided by transFailed.
            SqlTransaction tran = null;
            // Set once the row count returned by ExecuteNonQuery differs from the count the branch
            // expects. It is the only switch between commit and rollback.
            bool transFailed = false;
            #endregion
            try
            {
                #region transaction
                // A fresh connection per call. The finally block at the end of the method closes
                // it on every path that reaches it, including the early returns.
                dbConn = new SqlConnection(conString);
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "START", "UserCardLst count : " + UserCardLst.Count(), "- CardCase : " + CardCase.ToString());
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "DBConnection","State","Opened");
                    // Both trace branches open the connection. Only the log line differs, so
                    // turning tracing on or off does not change the database work.
                    dbConn.Open();
                }
                else
                    dbConn.Open();

                try
                {
                    cmd = dbConn.CreateCommand();
                    // The transaction is named after the method. Nothing is written until
                    // ExecuteNonQuery below, so the early return for an unsupported combination
                    // has nothing pending.
                    tran = dbConn.BeginTransaction("UpdateCardStatus");
                    cmd.Connection = dbConn;
                    cmd.Transaction = tran;
                    {
                        // Activation of the two-card combination needs a CVC of exactly three
                        // characters. With "12" or "1234" no branch matches, the else below
                        // returns flag 41, and no SQL runs.
                        if (CardCase==1 && CardStatus==0 &&  !(string.IsNullOrEmpty(CVC)) && CVC.Length==3)
                        {

                            // Two UPDATE statements in one batch: the first sets @Status1 on the
                            // "SKVICRD1" row, the second sets @Status2 and the encrypted CVC on
                            // the "SKPHCRD1" row. ExecuteNonQuery adds their row counts, which is
                            // why this case expects 2. The join on wallets keeps each statement to
                            // cards on the accounts of @UserID.
                            cmd.CommandText = "UPDATE user_cards SET user_cards.Status = @Status1\r\n" +
                                             "FROM user_cards u\r\n" +
                                             "INNER JOIN wallets w\r\n" +
                                             "on u.AcctNo = w.AcctNo\r\n" +
                                             "WHERE w.UserID = @UserID\r\n" +
                                             "and u.ProductReference = @ProductReference1\r\n" +
                                             "and u.ID=@ID1 ;\r\n" +
                                             "UPDATE user_cards SET user_cards.Status = @Status2 , user_cards.CVC=@CVC\r\n" +
                                             "FROM user_cards u\r\n" +
                                             "INNER JOIN wallets w\r\n" +
                                             "on u.AcctNo = w.AcctNo\r\n" +
                                             "WHERE w.UserID = @UserID\r\n" +
                                             "and u.ProductReference = @ProductReference2\r\n" +
                                             "and u.ID=@ID2 ";

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Status1", "Blocked");
                            cmd.Parameters.AddWithValue("@Status2", "Active");
                            // The CVC is stored AES-encrypted with CVC_ENCRYPTION_KEY, the same
                            // key verifyCVC uses when it records the validation request.
                            cmd.Parameters.AddWithValue("@CVC", new AESEncDecryption().AesEncryptString(CVC, Global.getInstance().CVC_ENCRYPTION_KEY));
                            cmd.Parameters.AddWithValue("@UserID", UserID);
                            // The IDs come from fixed list positions, and each statement also
                            // filters on its own product reference. If the list were in the other
                            // order, neither statement would match, the total would be 0, and the
                            // transaction would roll back with flag 42.
                            cmd.Parameters.AddWithValue("@ID1", UserCardLst[0].ID);
                            cmd.Parameters.AddWithValue("@ID2", UserCardLst[1].ID);
                            cmd.Parameters.AddWithValue("@ProductReference1", "SKVICRD1");
                            cmd.Parameters.AddWithValue("@ProductReference2", "SKPHCRD1");
                            
                        }
                        else if (CardCase == 7 && CardStatus == 0 && !(string.IsNullOrEmpty(CVC)) && CVC.Length == 3)
                        {

                            // Single-card activation: one UPDATE sets the "SKPHCRD1" row at list
                            // index 0 to "Active" and stores the encrypted CVC, so exactly one row
                            // is expected.
                            cmd.CommandText = "UPDATE user_cards SET user_cards.Status = @Status , user_cards.CVC=@CVC\r\n" +
                                             "FROM user_cards u\r\n" +
                                             "INNER JOIN wallets w\r\n" +
                                             "on u.AcctNo = w.AcctNo\r\n" +
                                             "WHERE w.UserID = @UserID\r\n" +
                                             "and u.ProductReference = @ProductReference\r\n" +
                                             "and u.ID=@ID ";

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Status", "Active");
                            cmd.Parameters.AddWithValue("@CVC", new AESEncDecryption().AesEncryptString(CVC, Global.getInstance().CVC_ENCRYPTION_KEY));
                            cmd.Parameters.AddWithValue("@UserID", UserID);
                            cmd.Parameters.AddWithValue("@ID", UserCardLst[0].ID);
                            cmd.Parameters.AddWithValue("@ProductReference", "SKPHCRD1");
                        

                        }
                        else if (CardCase == 1 && CardStatus == 1)
                        {
                            // Two-card case with CardStatus 1: only the "SKVICRD1" row at index 0
                            // is set to "Blocked". The second card in the list is not touched.
                            cmd.CommandText = "UPDATE user_cards SET user_cards.Status = @Status \r\n" +
                                             "FROM user_cards u\r\n" +
                                             "INNER JOIN wallets w\r\n" +
                                             "on u.AcctNo = w.AcctNo\r\n" +
                                             "WHERE w.UserID = @UserID\r\n" +
                                             "and u.ProductReference = @ProductReference\r\n" +
                                             "and u.ID=@ID ";

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Status", "Blocked");
                            cmd.Parameters.AddWithValue("@UserID", UserID);
                            cmd.Parameters.AddWithValue("@ID", UserCardLst[0].ID);
                            cmd.Parameters.AddWithValue("@ProductReference", "SKVICRD1");
                        }
                        else if (CardCase == 6 && CardStatus == 1)
                        {
                            // Single "SKPHCRD1" card in the active case: the row at index 0 is set
                            // to "Blocked". The product-reference filter means a list holding a
                            // different card matches no row and rolls back.
                            cmd.CommandText = "UPDATE user_cards SET user_cards.Status = @Status \r\n" +
                                             "FROM user_cards u\r\n" +
                                             "INNER JOIN wallets w\r\n" +
                                             "on u.AcctNo = w.AcctNo\r\n" +
                                             "WHERE w.UserID = @UserID\r\n" +
                                             "and u.ProductReference = @ProductReference\r\n" +
                                             "and u.ID=@ID ";

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Status", "Blocked");
                            cmd.Parameters.AddWithValue("@UserID", UserID);
                            cmd.Parameters.AddWithValue("@ID", UserCardLst[0].ID);
                            cmd.Parameters.AddWithValue("@ProductReference", "SKPHCRD1");
                        }
                        else if (CardCase == 2 && CardStatus == 1)
                        {
                            // Single "SKVICRD1" card with CardStatus 1: same block statement as
                            // case 1, applied to the only card in the list.
                            cmd.CommandText = "UPDATE user_cards SET user_cards.Status = @Status \r\n" +
                                             "FROM user_cards u\r\n" +
                                             "INNER JOIN wallets w\r\n" +
                                             "on u.AcctNo = w.AcctNo\r\n" +
                                             "WHERE w.UserID = @UserID\r\n" +
                                             "and u.ProductReference = @ProductReference\r\n" +
                                             "and u.ID=@ID ";

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Status", "Blocked");
                            cmd.Parameters.AddWithValue("@UserID", UserID);
                            cmd.Parameters.AddWithValue("@ID", UserCardLst[0].ID);
                            cmd.Parameters.AddWithValue("@ProductReference", "SKVICRD1");
                        }
                        else
                        {
                            // Any other CardCase and CardStatus pair, or a CVC that fails the
                            // length check, ends here. No command was executed, so closing the
                            // connection leaves the database unchanged.
                            if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                                dbConn.Close();
                            return new Response()
                            {
                                Message = "An error has occurred",
                                FlagCode = 41,
                                GlobalCode = 1,
                            };
                        }

                        // For a batch, this is the sum of rows changed by all statements in it.
                        Int32 rowsAffected = cmd.ExecuteNonQuery();
                        // Expected counts: 2 for the two-statement batch, 1 for every
                        // single-statement branch. For example, an ID that belongs to another
                        // user's account matches 0 rows, sets transFailed, and leads to rollback
                        // and flag 42.
                        if (CardCase == 1 && CardStatus == 0)
                        {
                            if (rowsAffected != 2)
                                transFailed = true;
                        }
                        else
                        {
                            if (rowsAffected != 1)
                                transFailed = true;
                        }

                        if (!transFailed)
                        {
                            // Committed before the response is built. The steps that follow only
                            // read UserCardLst and decrypt values, so they do not touch the
                            // database.
                            tran.Commit();
                            dbConn.Close();
                            if (Global.getInstance().isTrace)
                                Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "DBConnection", "Closed");
                            response.Message = "success";
                            response.GlobalCode = 0;
                            bool passCodeMissing = false;
                            // CardStatus 0 is reached only through the two activation branches,
                            // and both have an "SKPHCRD1" card in the list. The lookup upper-cases
                            // the stored reference, so a lower-case reference still matches.
                            if (CardStatus == 0)
                            {
                                if (string.IsNullOrEmpty(UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().PassCode))
                                {
                                    // An alert mail goes to the configured addresses, naming the
                                    // user ID and local time. The activation already stands, and
                                    // the response is built the same way whether or not the mail
                                    // goes out.
                                    bool mailSent = Global.getInstance().SendNewMailReport(Global.getInstance().emailsToAlert, "Missing PassCode", "Physical Card Activated with missing PassCode for UserID: " + UserID + "\r\nDate&Time: " + DateTime.Now.ToString(), false, "", "", false);
                                    // The stored card number is AES-encrypted with
                                    // CARD_NUMBER_ENCRYPTION_KEY. After decryption only the last
                                    // four characters are returned, so "1111222233334444" gives
                                    // "4444". A decrypted value shorter than four characters
                                    // throws, and that is handled by the catch below.
                                    string last4Digits = new AESEncDecryption().AesDecryptString(UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().CardNumber, Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY);
                                    response.Last4Digits = last4Digits.Substring(last4Digits.Length - 4);
                                    // Flag 59 marks "committed but no PassCode", which is
                                    // different from the plain success flag 6. processCard also
                                    // uses 59 when it gets more than two cards, so the flag alone
                                    // does not tell which method set it.
                                    response.FlagCode = 59;
                                    passCodeMissing = true;
                                }
                            }
                            if (!passCodeMissing)
                            {
                                // On a block (CardStatus 1) only flag 6 is set. Passcode and
                                // Last4Digits are filled only for activations.
                                response.FlagCode = 6;
                                if (CardStatus == 0)
                                {
                                    response.Passcode = UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().PassCode;
                                    string last4Digits = new AESEncDecryption().AesDecryptString(UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().CardNumber, Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY);
                                    response.Last4Digits = last4Digits.Substring(last4Digits.Length - 4);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // Runs when the row count was wrong. The whole batch is undone, so
                                // in the two-card case a half-applied update does not stay.
                                tran.Rollback();
                                if (Global.getInstance().isTrace)
                                    Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "Update Query rollBacked.");
                                response.Message = "An error has occurred";
                                response.FlagCode = 42;
                                response.GlobalCode = 1;
                            }
                            catch (Exception ex)
                            {
                                // A failed rollback is logged and reported as 43 instead of 42.
                                Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "ERROR", "update Query rollBacked - Exception Message", ex.Message);
                                return new Response()
                                {
                                    Message = "An error has occurred",
                                    FlagCode = 43,
                                    GlobalCode = 1,
                                };
                            }
                        }

                    }
                    // Logged whatever isTrace is set to, unlike the trace lines above.
                    // returnResult is never assigned in this method, so the line carries an empty
                    // value.
                    Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "End", "returnResult : " + returnResult);
                    return response;
                }
                catch (Exception ex)
                {
                    // Catches anything from creating the command to building the response. If the
                    // exception comes after Commit (for example a decryption failure), Rollback on
                    // the completed transaction throws and the nested catch still returns 43. So
                    // flag 43 does not by itself mean the status change was undone.
                    try
                    {
                        tran.Rollback();
                        Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "ERROR", "update Query rollBacked - Exception Message", ex.Message);
                        return new Response()
                        {
                            Message = "An error has occurred",
                            FlagCode = 43,
                            GlobalCode = 1,
                        };
                    }
                    catch (Exception ex1)
                    {
                        Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "ERROR", "update Query rollBacked - Exception Message", ex1.Message);
                        return new Response()
                        {
                            Message = "An error has occurred",
                            FlagCode = 43,
                            GlobalCode = 1,

                        };
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Reached when the connection cannot be created or opened, before any transaction
                // exists.
                Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "ERROR", "Exception Message", ex.Message);
                return new Response()
                {
                    Message = "An error has occurred",
                    FlagCode = 43,
                    GlobalCode = 1,
                };
            }
            finally
            {
                // Closes the connection on every exit, including the returns from the nested catch
                // blocks.
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
            }
        }

    

        /// <summary>
        /// Returns every card on the user's wallet accounts whose status is not "Blocked". The
        /// result is an empty list when there are none and null when an exception occurred, so
        /// callers can tell the two apart. PassCode and shipmentStatus are read here, but
        /// getAllUserBlockedCards does not read them.
        /// </summary>
        public List<UserCard> getCardsPendingAndActive(int UserID)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            List<UserCard> UserCardLst = null;
            UserCard UserCard = null;
            int rowCounter = 0;
            #endregion
            try
            {
                #region transaction
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "getCardsPendingAndActive", "Start", "UserID", UserID.ToString());
                cmd = new SqlCommand();
                dbConn = new SqlConnection(conString);

                // The "<>" filter keeps Active, Pending and any other status text, but in SQL a
                // NULL status never satisfies "<>", so rows with NULL status are left out. There
                // is no ORDER BY, so the list order is whatever the server returns. processCard
                // sorts before it relies on positions.
                cmd.CommandText = "select w.UserID,u.* from user_cards u\r\n" +
                                    "join wallets w\r\n" +
                                    "on u.AcctNo = w.AcctNo\r\n" +
                                    "WHERE w.UserID = @UserID and u.Status <>@status";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@status", "Blocked");
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "getCardsPendingAndActive", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();
                // Rows are read one at a time while the connection is open. The connection is
                // closed after the loop.
                SqlDataReader retReader = cmd.ExecuteReader();
                if (retReader.HasRows)
                {
                    UserCardLst = new List<UserCard>();
                    while (retReader.Read())
                    {
                        UserCard = new UserCard();
                        // Each column falls back to 0 or "" for DBNull. Non-null values go through
                        // ToString and int.Parse or long.Parse, so a value that does not parse
                        // throws and the whole call returns null from the catch.
                        UserCard.UserID = retReader["UserID"] == DBNull.Value ? 0 : int.Parse(retReader["UserID"].ToString());
                        UserCard.ID = retReader["ID"] == DBNull.Value ? 0 : int.Parse(retReader["ID"].ToString());
                        UserCard.CardID = retReader["CardID"] == DBNull.Value ? 0 : int.Parse(retReader["CardID"].ToString());
                        UserCard.CardNumber = retReader["CardNumber"] == DBNull.Value ? "" : retReader["CardNumber"].ToString();
                        UserCard.AcctNO = retReader["AcctNo"] == DBNull.Value ? 0 : long.Parse(retReader["AcctNo"].ToString());
                        UserCard.CSC_AcctNumber = retReader["CSC_AcctNumber"] == DBNull.Value ? "" : retReader["CSC_AcctNumber"].ToString();
                        UserCard.PassCode = retReader["PassCode"] == DBNull.Value ? "" : retReader["PassCode"].ToString();
                        UserCard.ExpiryDate = retReader["ExpiryDate"] == DBNull.Value ? "" : retReader["ExpiryDate"].ToString();
                        UserCard.Status = retReader["Status"] == DBNull.Value ? "" : retReader["Status"].ToString();
                        UserCard.shipmentStatus = retReader["shipmentStatus"] == DBNull.Value ? "" : retReader["shipmentStatus"].ToString();
                        UserCard.ProductReference = retReader["ProductReference"] == DBNull.Value ? "" : retReader["ProductReference"].ToString();
                        UserCardLst.Add(UserCard);
                        rowCounter += 1;
                    }
                }
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "getCardsPendingAndActive", "DBConnection", "State", "Closed");


                // rowCounter is zero both when HasRows was false and when no row was read. A fresh
                // empty list is returned so callers never receive the null UserCardLst.
                if (rowCounter < 1)
                {
                    return new List<UserCard>();
                }
                else
                {
                    Global.getInstance().Log(Session, 0, "getCardsPendingAndActive", "END", "UserCardLst count : ", UserCardLst.Count().ToString());
                    return UserCardLst;
                }
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, 0, "getCardsPendingAndActive", "Error", "Exception Message",ex.Message);
                // Null here means only that the query or the mapping failed.
                return null;
            }
            finally
            {
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
            }
        }


        /// <summary>
        /// Returns the user's cards whose status is exactly "Blocked". Unlike
        /// getCardsPendingAndActive, it returns null both when none exist and when an error occurs.
        /// processCard treats null as "no blocked cards", so a database failure there counts as
        /// having none. PassCode and shipmentStatus are not read and keep their defaults.
        /// </summary>
        public List<UserCard> getAllUserBlockedCards(int UserID)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            List<UserCard> UserCardLst = null;
            UserCard UserCard = null;
            int rowCounter = 0;
            #endregion
            try
            {
                #region transaction
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "getAllUserBlockedCards", "Start", "UserID", UserID.ToString());
                cmd = new SqlCommand();
                dbConn = new SqlConnection(conString);

                // Same join as the pending and active query, with an equality filter in place of
                // "<>".
                cmd.CommandText = "select w.UserID,u.* from user_cards u\r\n" +
                                    "join wallets w\r\n" +
                                    "on u.AcctNo = w.AcctNo\r\n" +
                                    "WHERE w.UserID = @UserID and u.Status =@status";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@status", "Blocked");
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "getAllUserBlockedCards", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();
                SqlDataReader retReader = cmd.ExecuteReader();
                if (retReader.HasRows)
                {
                    UserCardLst = new List<UserCard>();
                    while (retReader.Read())
                    {
                        UserCard = new UserCard();
                        UserCard.UserID = retReader["UserID"] == DBNull.Value ? 0 : int.Parse(retReader["UserID"].ToString());
                        UserCard.ID = retReader["ID"] == DBNull.Value ? 0 : int.Parse(retReader["ID"].ToString());
                        UserCard.CardID = retReader["CardID"] == DBNull.Value ? 0 : int.Parse(retReader["CardID"].ToString());
                        UserCard.CardNumber = retReader["CardNumber"] == DBNull.Value ? "" : retReader["CardNumber"].ToString();
                        UserCard.AcctNO = retReader["AcctNo"] == DBNull.Value ? 0 : long.Parse(retReader["AcctNo"].ToString());
                        UserCard.CSC_AcctNumber = retReader["CSC_AcctNumber"] == DBNull.Value ? "" : retReader["CSC_AcctNumber"].ToString();
                        UserCard.ExpiryDate = retReader["ExpiryDate"] == DBNull.Value ? "" : retReader["ExpiryDate"].ToString();
                        UserCard.Status = retReader["Status"] == DBNull.Value ? "" : retReader["Status"].ToString();
                        UserCard.ProductReference = retReader["ProductReference"] == DBNull.Value ? "" : retReader["ProductReference"].ToString();
                        UserCardLst.Add(UserCard);
                        rowCounter += 1;
                    }
                }
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "getAllUserBlockedCards", "DBConnection", "State", "Closed");

                // No matching rows give null, not an empty list. Callers test for null, and some
                // also test Any() on the result.
                if (rowCounter < 1)
                    return null;

                // Logged whatever isTrace is set to, with the count of blocked cards found.
                Global.getInstance().Log(Session, 0, "getAllUserBlockedCards", "END", "UserCardLst count : ", UserCardLst.Count().ToString());
                return UserCardLst;
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, 0, "getAllUserBlockedCards", "Error", "Exception Message", ex.Message);
                return null;
            }
            finally
            {
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Classifies the user's cards into a case number from 0 to 8. Every assignment in the
        /// method uses one of those nine values, and the catch returns 8. The list must be sorted
        /// so that "SKVICRD1" comes before "SKPHCRD1". Product references and statuses are compared
        /// exactly and case-sensitively: "active" falls to 8, just like "Blocked" does.
        /// </summary>
        public int calculateCardCombination(int UserID, List<UserCard> UserCardLst)
        {
            int _CardCase = 0;
            try
            {

                #region transaction
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "calculateCardCombination", "Start", "UserID", UserID.ToString(), "UserCardLst count : " + UserCardLst.Count());

                // Two cards: index 0 must be "SKVICRD1" and index 1 "SKPHCRD1". The statuses then
                // choose the case: Active and Active gives 0, Active and Pending gives 1, Pending
                // and Active gives 3, Pending and Pending gives 4. Any other value at any level
                // gives 8.
                if (UserCardLst.Count() == 2)
                {
                    switch (UserCardLst[0].ProductReference)
                    {
                        case "SKVICRD1":
                            switch (UserCardLst[0].Status)
                            {
                                case "Active":
                                    switch (UserCardLst[1].ProductReference)
                                    {
                                        case "SKPHCRD1":
                                            switch (UserCardLst[1].Status)
                                            {
                                                case "Active":
                                                    _CardCase = 0;

                                                    break;
                                                case "Pending":
                                                    _CardCase = 1;
                                                    break;
                                                default:
                                                    _CardCase = 8;
                                                    break;

                                            }
                                            break;
                                        default:
                                            _CardCase = 8;
                                            break;

                                    }
                                    break;
                                case "Pending":
                                    switch (UserCardLst[1].ProductReference)
                                    {
                                        case "SKPHCRD1":
                                            switch (UserCardLst[1].Status)
                                            {
                                                case "Active":
                                                    _CardCase = 3;

                                                    break;
                                                case "Pending":
                                                    _CardCase = 4;
                                                    break;
                                                default:
                                                    _CardCase = 8;
                                                    break;

                                            }
                                            break;
                                        default:
                                            _CardCase = 8;
                                            break;

                                    }
                                    break;
                                default:
                                    _CardCase = 8;
                                    break;

                            }
                            break;
                        default:
                            _CardCase = 8;
                            break;

                    }
                }
                else if (UserCardLst.Count() == 1)
                {
                    // One card: "SKVICRD1" Active gives 2 and Pending gives 5; "SKPHCRD1" Active
                    // gives 6 and Pending gives 7. Any other reference or status gives 8.
                    switch (UserCardLst[0].ProductReference)
                    {
                        case "SKVICRD1":
                            switch (UserCardLst[0].Status)
                            {
                                case "Active":
                                    _CardCase = 2;
                                    break;
                                case "Pending":
                                    _CardCase = 5;
                                    break;
                                default:
                                    _CardCase = 8;
                                    break;

                            }
                            break;
                        case "SKPHCRD1":
                            switch (UserCardLst[0].Status)
                            {
                                case "Active":
                                    _CardCase = 6;
                                    break;
                                case "Pending":
                                    _CardCase = 7;
                                    break;
                                default:
                                    _CardCase = 8;
                                    break;

                            }
                            break;
                        default:
                            _CardCase = 8;
                            break;

                    }

                }
                else
                {
                    // An empty list or more than two cards gives 8. processCard already turns
                    // lists longer than two into flag 59 before it calls this method.
                    _CardCase = 8;
                }

                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "calculateCardCombination", "End", "UserID", UserID.ToString(), "CardCase  : " + _CardCase);

                return _CardCase;
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, UserID, "calculateCardCombination", "ERROR", "Exception Message", ex.Message);
                // An exception, such as a null list or a card whose ProductReference is null in
                // the switch path, is treated as the catch-all case 8, not as an error result.
                return 8;
            }
        }

        /// <summary>
        /// Handles a user's card request. CardStatus 0 is taken as "card received" (activation), 1
        /// as block, and 2 as a PIN-reset style request on an active single "SKPHCRD1" card. The
        /// list is sorted and classified, each case checks its own conditions, and only some paths
        /// go on to write the card-system file and call UpdateCardStatus. CardStatus values other
        /// than 0, 1 and 2 fall through every branch and return a Response with its default fields.
        /// </summary>
        public Response processCard(int UserID,List<UserCard> UserCardLst, int CardStatus, string CVC)
        {
            string CSFileStatus = string.Empty;
            Response response = new Response();
            List<UserCard> retUserCardLst = new List<UserCard>();

            try
            {
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "processCard", "Start", "UserID", UserID.ToString(), "UserCardLst count : " + UserCardLst.Count(), CardStatus == 0 ? "I have received my card" : "Blocked");

                // More than two cards is rejected with flag 59 before any classification.
                if (UserCardLst.Count() > 2)
                {


                    response.Message = "An error has occurred";
                    response.FlagCode = 59;
                    response.GlobalCode = 1;
                }
                else
                {

                    // Sorting on ProductReference in descending order puts "SKVICRD1" ahead of
                    // "SKPHCRD1", because 'V' sorts after 'P'. The result matches the positions
                    // calculateCardCombination and UpdateCardStatus expect, whatever order the
                    // caller used. Later lookups that filter by product reference still use the
                    // unsorted list, which works because they search rather than index.
                    List<UserCard> newUserCardLst = UserCardLst.OrderByDescending(o => o.ProductReference).ToList();

                    // Every branch below depends on this case number. A classification failure
                    // comes back as 8, not as an exception.
                    int _CardCase = calculateCardCombination(UserID,newUserCardLst);
                    switch (_CardCase)
                    {
                        // Both cards are already Active, so there is nothing to change and flag 39
                        // is returned.
                        case 0:
                            response.Message = "An error has occurred";
                            response.FlagCode = 39;
                            response.GlobalCode = 1;

                            break;
                        // Two cards, "SKVICRD1" Active and "SKPHCRD1" Pending. Activation (0)
                        // needs the shipment and CVC checks before the file and the update. Block
                        // (1) skips them and goes straight to the file and the update. Request 2
                        // is refused with 102.
                        case 1:
                            if (CardStatus == 0 || CardStatus == 1)
                            {

                                bool errorEncountered = false;
                                if (CardStatus == 0)
                                {
                                    // The "SKPHCRD1" card's shipmentStatus must be the text "5" or
                                    // "6". Any other value, including "" when the column was NULL,
                                    // gives flag 286 without contacting CVC validation.
                                    if ((UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().shipmentStatus == "5") || (UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().shipmentStatus == "6"))
                                    {
                                        // This call can block for up to the configured validation
                                        // wait while it polls. Only "approved" and "rejected",
                                        // compared in lower case, are treated as definite answers.
                                        // Any other text, including "error" and a status still
                                        // pending when time runs out, gives 85.
                                        string validationResult = verifyCVC(UserID, CVC);
                                        if (!string.IsNullOrEmpty(validationResult) && validationResult.ToLower().Equals("approved"))
                                        {
                                            errorEncountered = false;
                                        }
                                        else if (!string.IsNullOrEmpty(validationResult) && validationResult.ToLower().Equals("rejected"))
                                        {
                                            response.Message = "Invalid CVC";
                                            response.FlagCode = 84;
                                            response.GlobalCode = 1;
                                            errorEncountered = true;
                                        }
                                        else
                                        {
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 85;
                                            response.GlobalCode = 1;
                                            errorEncountered = true;
                                        }
                                    }
                                    else
                                    {
                                        response.Message = "Invalid Card Shipment Status";
                                        response.FlagCode = 286;
                                        response.GlobalCode = 1;
                                        errorEncountered = true;
                                    }
                                }
                                if (!errorEncountered)
                                {

                                    // The card-system file is written before the database update,
                                    // and only the text "success" counts as written. If
                                    // UpdateCardStatus then fails, nothing in this method undoes
                                    // the file step.
                                    CSFileStatus = Global.getInstance().WriteCSFile(newUserCardLst, CardStatus);
                                    if (CSFileStatus == "success")
                                    {
                                        
                                        // The whole response is replaced by UpdateCardStatus's
                                        // result, so its flags (6, 59, 41, 42 or 43) are what the
                                        // caller sees.
                                        response = UpdateCardStatus(UserID, newUserCardLst, _CardCase, CardStatus, CVC);
                                    }
                                    else
                                    {
                                        response.Message = "Generation of CS File failed";
                                        response.FlagCode = 40;
                                        response.GlobalCode = 1;
                                    }
                                }
                            }
                            else if (CardStatus == 2)
                            {

                                // Flag 102. For CardStatus values other than 0, 1 and 2, none of
                                // these branches runs and the default response is returned.
                                response.Message = "Your physical card is still pending";
                                response.FlagCode = 102;
                                response.GlobalCode = 1;


                            }

                            break;
                        case 2:
                            // Single "SKVICRD1" Active card. The number of blocked cards decides
                            // the next step: a null list or an even count (0, 2, ...) lets the
                            // request continue, and an odd count gives 45. For example, one
                            // blocked card gives 1 % 2 = 1, which leads to 45.
                            retUserCardLst = getAllUserBlockedCards(UserID);
                            if (retUserCardLst == null || retUserCardLst.Count() % 2 == 0)
                            {


                                // With only an "SKVICRD1" card, activation (0) and request 2 both
                                // get 44. Only a block (1) goes on to the file and
                                // UpdateCardStatus, which blocks that card.
                                if (CardStatus == 0 || CardStatus == 2)
                                {

                                    response.Message = "You don't have any physical card";
                                    response.FlagCode = 44;
                                    response.GlobalCode = 1;


                                }
                                else if (CardStatus == 1)
                                {
                                    CSFileStatus = Global.getInstance().WriteCSFile(newUserCardLst, CardStatus);
                                    if (CSFileStatus == "success")
                                    {
                                        response = UpdateCardStatus(UserID, newUserCardLst, _CardCase, CardStatus, CVC);
                                    }
                                    else
                                    {
                                        response.Message = "Generation of CS File failed";
                                        response.FlagCode = 40;
                                        response.GlobalCode = 1;
                                    }

                                }
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = 45;
                                response.GlobalCode = 1;


                            }
                            break;
                        case 3:
                            // Cases 3, 4 and 5 are refused with fixed flags 46, 47 and 48, and
                            // nothing is written.
                            response.Message = "An error has occurred";
                            response.FlagCode = 46;
                            response.GlobalCode = 1;


                            break;
                        case 4:
                            response.Message = "An error has occurred";
                            response.FlagCode = 47;
                            response.GlobalCode = 1;


                            break;
                        case 5:
                            response.Message = "An error has occurred";
                            response.FlagCode = 48;
                            response.GlobalCode = 1;

                            break;
                        case 6:
                            // Single "SKPHCRD1" Active card. The user must also have a blocked
                            // "SKVICRD1" card, otherwise the result is 50. Activation gives 49.
                            // Block (1) writes the file and updates. Request 2 first passes the
                            // reset and change checks and the hours calculation.
                            retUserCardLst = getAllUserBlockedCards(UserID);
                            if (retUserCardLst != null)
                            {
                                if (retUserCardLst.Any(x => x.ProductReference == "SKVICRD1"))
                                {
                                    if (CardStatus == 0)
                                    {
                                        response.Message = "Physical Card Already Activated";
                                        response.FlagCode = 49;
                                        response.GlobalCode = 1;

                                    }
                                    else if (CardStatus == 1 || CardStatus == 2)
                                    {
                                        // isFirstTime works as an outcome tag. "YES" means go
                                        // ahead, and each other value maps to its own flag further
                                        // down. CardStatus 1 sets "YES" without any checks.
                                        string isFirstTime = "NO";
                                        decimal hours = default(decimal);
                                        if (CardStatus == 2)
                                        {
                                            // The sorted list has one card here, so the reset
                                            // check uses that card's UserID and CardID. "NO" is
                                            // the only answer that lets the request continue.
                                            // "YES" means a recent request exists, and any other
                                            // text means the check failed.
                                            string ResetPinResult = ResetPinAlreadyRequested(newUserCardLst);
                                            if (!string.IsNullOrEmpty(ResetPinResult) && ResetPinResult == "NO")
                                            {
                                                string ChangePINRequestedResult = "NO";
                                                if (CardStatus == 2)
                                                {
                                                    // Runs only when no recent reset request was found.
                                                    // The change check also has to answer "NO" before
                                                    // the waiting hours are computed.
                                                    ChangePINRequestedResult = ChangePINAlreadyRequested(newUserCardLst[0].UserID);
                                                }
                                                if (!string.IsNullOrEmpty(ChangePINRequestedResult) && ChangePINRequestedResult == "NO")
                                                {
                                                    DateTime dateOfRequest = DateTime.Now; 
                                                    // The waiting time is computed from the current
                                                    // local time. A non-numeric result, such as one of
                                                    // its error texts, fails the decimal parse and
                                                    // becomes "ERROR-GetExpectedWaitingHours", which
                                                    // gives flag 210.
                                                    string calcHours = calculateExpectedWaitingHoursOfForgotPIN(dateOfRequest);
                                                    bool calcHoursConverted = decimal.TryParse(calcHours, out hours);
                                                    if (calcHoursConverted)
                                                    {
                                                        isFirstTime = "YES";
                                                    }
                                                    else
                                                    {
                                                        isFirstTime = "ERROR-GetExpectedWaitingHours";
                                                    }
                                                }
                                                else if (!string.IsNullOrEmpty(ChangePINRequestedResult) && ChangePINRequestedResult == "YES")
                                                {
                                                    isFirstTime = "CheckHasChangePIN";
                                                }
                                                else
                                                {
                                                    isFirstTime = "ERROR-CheckHasChangePIN";
                                                }
                                            }
                                            else if (!string.IsNullOrEmpty(ResetPinResult) && ResetPinResult == "YES")
                                            {
                                                isFirstTime = "CheckHasForgotPIN";
                                            }
                                            else
                                            {
                                                isFirstTime = "ERROR-CheckHasForgotPIN";
                                            }
                                        }
                                        else
                                        {
                                            // A block does not depend on earlier PIN requests, so
                                            // it goes straight to the file step.
                                            isFirstTime = "YES";
                                        }

                                        if (isFirstTime == "YES")
                                        {

                                            // Both block and request 2 write the card-system file
                                            // first. Only "success" lets either continue.
                                            CSFileStatus = Global.getInstance().WriteCSFile(newUserCardLst, CardStatus);
                                            if (CSFileStatus == "success")
                                            {
                                                // Request 2 does not update the card. It reports
                                                // success with a waiting-time bucket, where Message
                                                // holds the number shown and FlagCode the unit.
                                                if (CardStatus == 2)
                                                {
                                                    response.GlobalCode = 0;
                                                    // Buckets: 24 hours or less gives "24" with flag 11.
                                                    // More than 24 and up to 48 gives "2", up to 72
                                                    // gives "3", up to 96 gives "4", all with flag 32.
                                                    // Anything over 96 gives "1" with flag 33. For
                                                    // example, 29.5 hours gives "2" with 32, and 100
                                                    // hours gives "1" with 33.
                                                    if (hours <= 24)
                                                    {
                                                        response.Message = "24";
                                                        response.FlagCode = 11;
                                                    }
                                                    else if (hours <= 48 && hours > 24)
                                                    {
                                                        response.Message = "2";
                                                        response.FlagCode = 32;
                                                    }
                                                    else if (hours <= 72 && hours > 48)
                                                    {
                                                        response.Message = "3";
                                                        response.FlagCode = 32;
                                                    }
                                                    else if (hours <= 96 && hours > 72)
                                                    {
                                                        response.Message = "4";
                                                        response.FlagCode = 32;
                                                    }
                                                    else
                                                    {
                                                        response.Message = "1";
                                                        response.FlagCode = 33;
                                                    }
                                                }
                                                else
                                                {
                                                    // Block on the single active "SKPHCRD1" card.
                                                    // UpdateCardStatus case 6 with CardStatus 1 sets it
                                                    // to "Blocked".
                                                    response = UpdateCardStatus(UserID, newUserCardLst, _CardCase, CardStatus, CVC);
                                                }
                                            }
                                            else
                                            {
                                                // The file step failed, so the card is not updated.
                                                response.Message = "Generation of CS File failed";
                                                response.FlagCode = 40;
                                                response.GlobalCode = 1;
                                            }
                                        }
                                        else if (isFirstTime == "CheckHasForgotPIN")
                                        {
                                            // Each tag other than "YES" maps to its own flag: 155
                                            // when a reset request is already recent, 156 when
                                            // that check failed, 208 when a PIN change is already
                                            // recent, 209 when that check failed, and 210 when the
                                            // hours could not be computed.
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 155;
                                            response.GlobalCode = 1;
                                        }
                                        else if (isFirstTime == "ERROR-CheckHasForgotPIN")
                                        {
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 156;
                                            response.GlobalCode = 1;
                                        }
                                        else if (isFirstTime == "CheckHasChangePIN")
                                        {
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 208;
                                            response.GlobalCode = 1;
                                        }
                                        else if (isFirstTime == "ERROR-CheckHasChangePIN")
                                        {
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 209;
                                            response.GlobalCode = 1;
                                        }
                                        else if (isFirstTime == "ERROR-GetExpectedWaitingHours")
                                        {
                                            response.Message = "An error has occurred";
                                            response.FlagCode = 210;
                                            response.GlobalCode = 1;
                                        }

                                    }
                                }
                                else
                                {
                                    // Flag 50 covers both a blocked list without an "SKVICRD1"
                                    // card and no blocked cards at all (the else below).
                                    response.Message = "An error has occurred";
                                    response.FlagCode = 50;
                                    response.GlobalCode = 1;


                                }
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = 50;
                                response.GlobalCode = 1;
                            }
                            break;
                        case 7:
                            // Single "SKPHCRD1" Pending card, also gated on a blocked "SKVICRD1"
                            // card (52 otherwise). Activation repeats the shipment-status and CVC
                            // checks from case 1, but then calls UpdateCardStatus directly without
                            // writing the card-system file. Block and request 2 get 51.
                            retUserCardLst = getAllUserBlockedCards(UserID);
                            if (retUserCardLst != null)
                            {
                                if (retUserCardLst.Any(x => x.ProductReference == "SKVICRD1"))
                                {
                                    if (CardStatus == 0)
                                    {
                                        if ((UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().shipmentStatus == "5") || (UserCardLst.Where(x => x.ProductReference.ToUpper() == "SKPHCRD1").FirstOrDefault().shipmentStatus == "6"))
                                        {
                                            string validationResult = verifyCVC(UserID, CVC);
                                            if (!string.IsNullOrEmpty(validationResult) && validationResult.ToLower().Equals("approved"))
                                            {
                                                // UpdateCardStatus case 7 sets the pending card to
                                                // Active and stores the encrypted CVC in the same
                                                // statement.
                                                response = UpdateCardStatus(UserID, newUserCardLst, _CardCase, CardStatus, CVC);
                                            }
                                            else if (!string.IsNullOrEmpty(validationResult) && validationResult.ToLower().Equals("rejected"))
                                            {
                                                response.Message = "Invalid CVC";
                                                response.FlagCode = 84;
                                                response.GlobalCode = 1;
                                            }
                                            else
                                            {
                                                response.Message = "An error has occurred";
                                                response.FlagCode = 85;
                                                response.GlobalCode = 1;
                                            }
                                        }
                                        else
                                        {
                                            response.Message = "Invalid Card Shipment Status";
                                            response.FlagCode = 286;
                                            response.GlobalCode = 1;

                                        }
         
                                    }
                                    else if (CardStatus == 1 || CardStatus == 2)
                                    {
                                        response.Message = "You do not have an active physical card";
                                        response.FlagCode = 51;
                                        response.GlobalCode = 1;


                                    }
                                }
                                else
                                {
                                    // Flag 52 covers both a blocked list without "SKVICRD1" and no
                                    // blocked list at all.
                                    response.Message = "An error has occurred";
                                    response.FlagCode = 52;
                                    response.GlobalCode = 1;


                                }
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = 52;
                                response.GlobalCode = 1;

                            }
                            break;
                        case 8:
                            // Case 8 (no usable combination) explains itself from the blocked
                            // cards. Both references blocked gives 53. Only "SKVICRD1" blocked
                            // gives 54. Only "SKPHCRD1" blocked gives 55. Anything else, including
                            // a null list, gives 56. Each inner break leaves the whole switch, so
                            // the checks after it do not run.
                            retUserCardLst = getAllUserBlockedCards(UserID);
                            if (retUserCardLst != null)
                            {
                                if (retUserCardLst.Any(x => x.ProductReference == "SKVICRD1"))
                                {
                                    if (retUserCardLst.Any(x => x.ProductReference == "SKPHCRD1"))
                                    {
                                        response.Message = "You do not have active cards";
                                        response.FlagCode = 53;
                                        response.GlobalCode = 1;
                                        break;
                                    }

                                }
                                
                            }
                            // Only reached when the first check did not break, so here at most one
                            // of the two references is blocked.
                            if (retUserCardLst != null)
                            {
                                if (retUserCardLst.Any(x => x.ProductReference == "SKVICRD1"))
                                {
                                    if (!retUserCardLst.Any(x => x.ProductReference == "SKPHCRD1"))
                                    {

                                        response.Message = "You do not have active cards";
                                        response.FlagCode = 54;
                                        response.GlobalCode = 1;
                                        break;
                                    }

                                }
                            }
                            if (retUserCardLst != null)
                            {
                                if (!retUserCardLst.Any(x => x.ProductReference == "SKVICRD1"))
                                {
                                    if (retUserCardLst.Any(x => x.ProductReference == "SKPHCRD1"))
                                    {

                                        response.Message = "An error has occurred";
                                        response.FlagCode = 55;
                                        response.GlobalCode = 1;
                                        break;
                                    }

                                }
                            }
                            // No blocked cards, or blocked cards with neither reference.
                            response.Message = "An error has occurred";
                            response.FlagCode = 56;
                            response.GlobalCode = 1;

                            break;
                        default:
                            response.Message = "An error has occurred";
                            response.FlagCode = 57;
                            response.GlobalCode = 1;


                            break;
                    }


                }
                

                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "processCard", "END", "FlagCode", response.FlagCode.ToString(), "GlobalCode", response.GlobalCode.ToString());
                return response;
            }
            catch (Exception ex)
            {
                // Any exception in classification or in the helper calls gives flag 58. The log
                // line is written under the name "UpdateCardStatus".
                Global.getInstance().Log(Session, UserID, "UpdateCardStatus", "ERROR", "Exception Message", ex.Message);
                return new Response()
                {
                    Message = "An error has occurred",
                    FlagCode = 58,
                    GlobalCode = 1,
                };
            }


        }

        /// <summary>
        /// Records a CVC validation request and waits for another process to decide it. It inserts
        /// a Pending row with the encrypted CVC, then polls that row's status until it reads
        /// "approved" or "rejected" in any case, or until CVCValidationWaitMilliSec runs out. It
        /// returns the last status read, unchanged, which may still be "Pending". It returns "" if
        /// no ID came back, and "error" on an exception.
        /// </summary>
        public string verifyCVC(int UserID, string CVC)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            string CVCValidationStatus = "";
            AESEncDecryption _AESEncDecryption = new AESEncDecryption();
            
            #endregion
            try
            {
                #region transaction
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "verifyCVC", "Start", "UserID", UserID.ToString());

                cmd = new SqlCommand();
                dbConn = new SqlConnection(conString);
                // One batch: it inserts the row with the AcctNo of the user's wallet, captures the
                // new ID through OUTPUT INTO the table variable, then selects that ID. If the user
                // has no wallet, the subquery gives NULL for AcctNo. If the user has more than one
                // wallet, the subquery fails and the catch returns "error".
                cmd.CommandText = "Declare @Result table(Result int) Insert into user_cards_cvcvalidation (AcctNo,CVC,Status,DateCreated) OUTPUT INSERTED.ID  into @Result Values ((select AcctNo from wallets where UserID =@UserID), @CVC,@Status,@DateCreated)select top 1 result from @Result order by 1 desc";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Status", "Pending");
                cmd.Parameters.AddWithValue("@CVC", _AESEncDecryption.AesEncryptString(CVC, Global.getInstance().CVC_ENCRYPTION_KEY));
                // DateCreated is stored as 17-digit text (year through milliseconds), not as a
                // date type.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "verifyCVC", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();

                // ExecuteScalar returns null when no row comes back, and Convert.ToInt32 turns
                // that into 0. That skips polling, and the result stays "".
                int verifyCVCID = Convert.ToInt32(cmd.ExecuteScalar());
                if (verifyCVCID > 0)
                {
                    DateTime currentDateTime = DateTime.Now;
                    // Each pass calls getCVCValidation, which opens its own connection, and the
                    // passes run back to back with no pause. The time limit is measured from the
                    // first poll. With a 30000 ms setting, a status that turns "Approved" after 5
                    // seconds ends the loop at about 5 seconds.
                    while ((DateTime.Now - currentDateTime).TotalMilliseconds <= Global.getInstance().CVCValidationWaitMilliSec)
                    {
                        CVCValidationStatus = getCVCValidation(verifyCVCID);
                        // && binds tighter than ||, so the test reads as "non-empty and approved"
                        // or "non-empty and rejected". A status of "error" or "" keeps the loop
                        // going until time runs out.
                        if (!string.IsNullOrEmpty(CVCValidationStatus) && CVCValidationStatus.ToLower().Equals("approved") || !string.IsNullOrEmpty(CVCValidationStatus) && CVCValidationStatus.ToLower().Equals("rejected"))
                        {
                            break;
                        }
                        

                    }
                }
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "verifyCVC", "DBConnection", "State", "Closed");
                Global.getInstance().Log(Session, 0, "verifyCVC", "END", "CVCValidationStatus", CVCValidationStatus);
                // Callers lower-case the result before comparing, because the stored status may
                // have any capitalization.
                return CVCValidationStatus;
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, 0, "verifyCVC", "Error", "Exception Message", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Reads the status of one CVC validation row by ID. It returns "" when no row exists,
        /// "error" when the status is NULL or the query throws, and otherwise the stored text as it
        /// is. verifyCVC calls it repeatedly while polling.
        /// </summary>
        public string getCVCValidation(int ID)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            string status = "";

            #endregion
            try
            {
                #region transaction
                if (Global.getInstance().isTrace)
                Global.getInstance().Log(Session, 0, "getCVCValidation", "Start", "ID", ID.ToString());
                cmd = new SqlCommand();
                dbConn = new SqlConnection(conString);

                cmd.CommandText = "select status from user_cards_cvcvalidation\r\n" +
                                    "WHERE ID = @ID";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@ID", ID);
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "getCVCValidation", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();
                SqlDataReader retReader = cmd.ExecuteReader();
                if (retReader.HasRows)
                {
                    retReader.Read();
                    // Only the first row is read. The ID is used as a unique key here.
                    status = retReader["status"] == DBNull.Value ? "error" : retReader["status"].ToString();
                }
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "getCVCValidation", "DBConnection", "State", "Closed");

                Global.getInstance().Log(Session, 0, "getCVCValidation", "END", "status", status);
                return status;
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, 0, "getCVCValidation", "Error", "Exception Message", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Decides whether a user may order a card. It rejects users without a wallet number (140)
        /// or whose status is not ACTIVE after trimming and upper-casing (141). A supplementary
        /// request inside the free-card campaign window passes with 58. Otherwise, if a fee record
        /// exists, it passes with 24. With no fee record, the user needs available plus credit
        /// balance of at least CardHeldAmount, giving 25, or else 144.
        /// </summary>
        public Response CheckCardEligibility(CardEligibilityRequest cardEligibilityRequest)
        {
            Common.Response result = null;
            UserRepository _UserRepository = null;
            FeesRepository _FeesRepository = null;
            try
            {
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, int.Parse(cardEligibilityRequest.UserID), "CheckCardEligibility","Start", "cardEligibilityRequest", Global.getInstance().serializeToJSON(cardEligibilityRequest));
                result = new Response();
                _UserRepository = new UserRepository();
                _FeesRepository = new FeesRepository();

                // Local time, compared with the campaign dates. Both ends of the window count as
                // inside it.
                DateTime dtNow = DateTime.Now;
                DateTime dtTecnoFreeCardStart = Global.getInstance().DateFromCampaignFreeSuppCard;
                DateTime dtTecnoFreeCardEnd = Global.getInstance().DateToCampaignFreeSuppCard;

                // UserID and SupplementaryID arrive as strings and are parsed with int.Parse
                // wherever they are used. A non-numeric value throws and is handled by the catch
                // below.
                User user = _UserRepository.GetUser(int.Parse(cardEligibilityRequest.UserID));
                if (null != user && !string.IsNullOrEmpty(user.WalletNumber))
                {
                    if (!string.IsNullOrEmpty(user.Status) && user.Status.Trim().ToUpper().Equals("ACTIVE"))
                    {
                        // The fee lookup is skipped only when SupplementaryID is non-zero and now
                        // is inside the campaign window. A SupplementaryID of 0 always goes
                        // through the fee check.
                        if (int.Parse(cardEligibilityRequest.SupplementaryID) == 0 || (int.Parse(cardEligibilityRequest.SupplementaryID) != 0 && !(dtNow >= dtTecnoFreeCardStart && dtNow <= dtTecnoFreeCardEnd)))
                        {
                            string clsResult = _FeesRepository.GetUserFeeCard(int.Parse(cardEligibilityRequest.UserID), int.Parse(cardEligibilityRequest.SupplementaryID));
                            // Only the text "no records found", compared after trimming and in
                            // lower case, leads to the balance check. Any other result, including
                            // an empty one, is treated as an existing fee record and passes with
                            // 24.
                            if (!string.IsNullOrEmpty(clsResult) && clsResult.ToLower().Trim().Equals("no records found"))
                            {
                                string userBalances = _UserRepository.getUserBalance(user.UserID);
                                if (!string.IsNullOrEmpty(userBalances) && userBalances.Contains("!#!"))
                                {
                                    // The balance string is split on "!#!": the first part is read
                                    // as the available balance and the second as the credit
                                    // balance. A string without the separator, or a part that is
                                    // not a decimal, gives 143.
                                    string[] arrUserBalances = userBalances.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                    decimal availableBalanceResult = 0;
                                    bool availableBalanceIsDecimal = decimal.TryParse(arrUserBalances[0], out availableBalanceResult);
                                    decimal creditBalanceResult = 0;
                                    bool creditBalanceIsDecimal = decimal.TryParse(arrUserBalances[1], out creditBalanceResult);
                                    if (availableBalanceIsDecimal && creditBalanceIsDecimal)
                                    {
                                        // Both balances count toward the held amount. For example,
                                        // "120.50!#!30" against a CardHeldAmount of 150 gives
                                        // 150.50 >= 150, which passes with 25.
                                        bool heldAmountSufficient = (availableBalanceResult + creditBalanceResult) >= Global.getInstance().CardHeldAmount;
                                        if (heldAmountSufficient)
                                        {
                                            result.GlobalCode = 0;
                                            result.FlagCode = 25;
                                            result.Message = "success";
                                        }
                                        else
                                        {
                                            result.GlobalCode = 1;
                                            result.FlagCode = 144;
                                            result.Message = "An error has occurred";

                                        }
                                    }
                                    else
                                    {
                                        result.GlobalCode = 1;
                                        result.FlagCode = 143;
                                        result.Message = "An error has occurred";
                                    }
                                }
                                else
                                {
                                    result.GlobalCode = 1;
                                    result.FlagCode = 143;
                                    result.Message = "An error has occurred";
                                }
                            }
                            else
                            {
                                result.GlobalCode = 0;
                                result.FlagCode = 24;
                                result.Message = "success";
                            }
                        }
                        else
                        {
                            result.GlobalCode = 0;
                            result.FlagCode = 58;
                            result.Message = "success";
                        }
                    }
                    else
                    {
                        result.GlobalCode = 1;
                        result.FlagCode = 141;
                        result.Message = "An error has occurred";
                    }
                }
                else
                {
                    result.GlobalCode = 1;
                    result.FlagCode = 140;
                    result.Message = "An error has occurred";
                }

                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, int.Parse(cardEligibilityRequest.UserID), "CheckCardEligibility", "End", "cardEligibilityRequest", Global.getInstance().serializeToJSON(result));

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed parse of the request fields, gives flag 138.
                Global.getInstance().Log(Session, int.Parse(cardEligibilityRequest.UserID), "CheckCardEligibility", "Error", "Exception Message", ex.Message);
                return new Response()
                                            {
                                                Message = "An error has occurred",
                                                FlagCode = 138,
                                                GlobalCode = 1,
                                            };

            }
        }

        /// <summary>
        /// Changes a card PIN through the remote card service. The encrypted card number and PINs
        /// are decrypted, and a first UpdateCardPinToDB call with an empty new PIN must return a
        /// positive count. The method then builds encrypted PIN blocks, makes sure an API token
        /// exists, and posts the request. Only response code "00" leads to the second
        /// UpdateCardPinToDB call with the new PIN. Each failure point returns its own flag.
        /// </summary>
        public Response UpdateCardPin(int UserID, string institutionNumber, string cardNumber , string currentPin, string newPin)
        {
            Response result= new Response();
            string ReturnValue = "UpdateCardPin Not Completed";
            try
            {
                AESEncDecryption _AESEncDecryption = new AESEncDecryption();
                // Decryption happens before the UserID check, so a value that cannot be decrypted
                // ends in the outer catch with flag 94, even when UserID is 0.
                string cardNumberDecrypted = _AESEncDecryption.AesDecryptString(cardNumber, Global.getInstance().CARD_NUMBER_ENCRYPTION_KEY);
                string currentPinDecrypted = _AESEncDecryption.AesDecryptString(currentPin, Global.getInstance().PIN_ENCRYPTION_KEY);
                string newPinDecrypted = _AESEncDecryption.AesDecryptString(newPin, Global.getInstance().PIN_ENCRYPTION_KEY);

                Global.getInstance().Log("", UserID, "UpdateCardPin", "START", "institutionNumber : " + institutionNumber + "- UserID : " + UserID.ToString());

                // UserID 0 is rejected with 131. Otherwise UpdateCardPinToDB receives the
                // still-encrypted card number and current PIN with an empty new PIN. A result of
                // zero or less stops the request with 132.
                if (UserID == 0)
                {
                    ReturnValue = "Invalid UserID or Card is not active";
                    result.Message = "An error has occurred";
                    result.FlagCode = 131;
                    result.GlobalCode = 1;
                }
                else if (Global.getInstance().UpdateCardPinToDB(UserID, cardNumber, currentPin, string.Empty) > 0)
                {
                    // The service receives the clear card number, but both PINs go only as
                    // encrypted PIN blocks. retrievalReference is 12 digits built from local time
                    // down to the second.
                    UpdatePinRequest req = new UpdatePinRequest
                    {
                        institutionNumber = institutionNumber,
                        cardNumber = cardNumberDecrypted,
                        currentPin = GenPinBlock(cardNumberDecrypted, currentPinDecrypted),
                        newPin = GenPinBlock(cardNumberDecrypted, newPinDecrypted),
                        retrievalReference = DateTime.Now.ToString("yyMMddHHmmss")
                    };
                    // An existing token is refreshed through getExistingToken. When there is none,
                    // an attempt is made to create one, and a failure there is logged but not
                    // returned, so the null check below decides what happens next.
                    if (Global.getInstance().APIToken != null)
                    {
                        Global.getInstance().getExistingToken();
                    }
                    else
                    {
                        try
                        {
                            Global.getInstance().createAPIToken();
                        }
                        catch (Exception ex1)
                        {
                            Global.getInstance().Log("", UserID, "UpdateCardPin", "ERROR", "APIToken null Exception Message : " + ex1.Message);
                        }
                    }
                    if (Global.getInstance().APIToken != null)
                    {
                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        // Bearer authorization uses the access_token of whatever token Global
                        // holds after the step above.
                        headers.Add("Authorization", "Bearer " + Global.getInstance().APIToken.access_token);
                        RestAPIRequest apiRequest = new RestAPIRequest()
                        {
                            contentType = "application/json",
                            methodType = "POST",
                            requireAuthorization = true,
                            URL = Global.getInstance().isProduction ? Global.getInstance().PRODUCTION_CSC_POSTPIN_UPDATE : Global.getInstance().CSC_POSTPIN_UPDATE,
                            headers = headers,
                            body = Global.getInstance().serializeToJSON(req)
                        };
                        UpdatePinResponse response;
                        // callWebService fills in httpStatusCode and response on the object passed
                        // by ref, and both are read below.
                        Global.getInstance().callWebService(ref apiRequest);

                        try
                        {
                            // A 400 response still carries a body with a responseCode, which
                            // chooses the flag: 191, 97, or 192 for any other code. An empty or
                            // unreadable body gives 98.
                            if (apiRequest.httpStatusCode == HttpStatusCode.BadRequest)
                            {
                                response = Global.getInstance().deserializeJSON<UpdatePinResponse>(apiRequest.response);

                                if (response == null)
                                {
                                    ReturnValue = "An error has occurred";
                                    result.Message = ReturnValue;
                                    result.FlagCode = 98;
                                    result.GlobalCode = 1;
                                    if (Global.getInstance().isTrace)
                                        Global.getInstance().Log("", 0, "UpdateCardPin", "Api Call", "Empty Response");
                                }
                                else
                                {
                                    // These early returns leave the method before the END log line
                                    // at the bottom.
                                    if (response.responseCode == "75") // Exceeded the number of retries of updatePin
                                        return new Response()
                                        {
                                            Message = "Exceeded Change Pin tries",
                                            FlagCode = 191,
                                            GlobalCode = 1,
                                        };

                                    if (response.responseCode == "55")// Incorrect PIN
                                        return new Response()
                                        {
                                            Message = "Incorrect PIN",
                                            FlagCode = 97,
                                            GlobalCode = 1,
                                        };

                                    return new Response()
                                    {
                                        Message = "An error has occurred",
                                        FlagCode = 192,
                                        GlobalCode = 1,
                                    };
                                }

                            }
                            else
                            {
                                // 403, 404 and 500 are mapped straight to 104, 105 and 106 without
                                // reading the body.
                                if (apiRequest.httpStatusCode == HttpStatusCode.Forbidden)
                                {
                                    return new Response()
                                    {
                                        Message = "An error has occurred",
                                        FlagCode = 104,
                                        GlobalCode = 1,
                                    };
                                }
                                else if (apiRequest.httpStatusCode == HttpStatusCode.NotFound)
                                {
                                    return new Response()
                                    {
                                        Message = "An error has occurred",
                                        FlagCode = 105,
                                        GlobalCode = 1,
                                    };
                                }
                                else if (apiRequest.httpStatusCode == HttpStatusCode.InternalServerError)
                                {
                                    return new Response()
                                    {
                                        Message = "An error has occurred",
                                        FlagCode = 106,
                                        GlobalCode = 1,
                                    };
                                }

                                // Any other status, including 200, is decided by the responseCode
                                // in the body.
                                response = Global.getInstance().deserializeJSON<UpdatePinResponse>(apiRequest.response);

                                if (response == null)
                                {
                                    ReturnValue = "An error has occurred";
                                    result.Message = ReturnValue;
                                    result.FlagCode = 98;
                                    result.GlobalCode = 1;
                                    if (Global.getInstance().isTrace)
                                        Global.getInstance().Log("", 0, "UpdateCardPin", "Api Call", "Empty Response");

                                }
                                else if (response.responseCode == "00")
                                {
                                    // "00" is the only code taken as success. The database is
                                    // updated only after the service has accepted the change.
                                    if (Global.getInstance().isTrace)
                                        Global.getInstance().Log("", 0, "UpdateCardPin", "Api Call", "Success");

                                    // The second UpdateCardPinToDB call passes the new PIN, still
                                    // encrypted as received.
                                    if (Global.getInstance().UpdateCardPinToDB(UserID, cardNumber, currentPin, newPin) > 0)
                                    {
                                        
                                        ReturnValue = "UpdateCardPin Completed with a success";
                                        result.Message = "success";
                                        result.FlagCode = 10;
                                        result.GlobalCode = 0;
                                    }
                                    else
                                    {
                                        // The service accepted the new PIN but the database step
                                        // reported no rows. GlobalCode 0 tells the caller the PIN
                                        // did change, and flag 99 marks that the database record
                                        // is not in line with it.
                                        ReturnValue = "Success but Failed to update the Pin in the DB";
                                        result.Message = ReturnValue;
                                        result.FlagCode = 99;
                                        result.GlobalCode = 0;
                                    }
                                }
                                else
                                {
                                    // Any other responseCode gives 97, the same flag as "55" in
                                    // the 400 branch, with the code included in the message.
                                    ReturnValue = "UpdateCardPin Completed with an API failure - responseCode : " + response.responseCode;
                                    result.Message = ReturnValue;
                                    result.FlagCode = 97;
                                    result.GlobalCode = 1;
                                }

                            }
                        }
                        catch (Exception ex2)
                        {
                            // Thrown while reading the service response, for example during
                            // deserialization. Gives 96.
                            ReturnValue = "Error in UpdateCardPin - Response Not Parsable";
                            return new Response()
                            {
                                Message = "An error has occurred",
                                FlagCode = 96,
                                GlobalCode = 1,
                            };
                        }

                    }
                    else
                    {
                        // No token even after the attempt to create one, so no request was sent.
                        ReturnValue = "APIToken is null";
                        result.Message = "An error has occurred";
                        result.FlagCode = 95;
                        result.GlobalCode = 1;
                    }
                }
                else
                {

                    ReturnValue = "Insert into User_CardPin failed.";
                    result.Message = "An error has occurred";
                    result.FlagCode = 132;
                    result.GlobalCode = 1;

                }

                Global.getInstance().Log("", UserID, "UpdateCardPin", "END", "Returned : " + ReturnValue);
                return result;
            }
            catch (Exception ex3)
            {
                // Covers decryption and the first database call. Gives 94.
                Global.getInstance().Log("", UserID, "UpdateCardPin", "ERROR", "Exception Message : " + ex3.Message);
                return new Response()
                {
                    Message = "An error has occurred",
                    FlagCode = 94,
                    GlobalCode = 1,
                };
            }


        }

        /// <summary>
        /// Builds the PIN block that the service receives. It XORs a PIN field with a field taken
        /// from the card number, encrypts the 8-byte result with 3DES under the ZPK key, and
        /// returns Base64 of the upper-case hex text of the ciphertext. Because the PIN field
        /// begins with the fixed "04", only a 4-digit PIN gives 16 hex digits. A 5-digit PIN makes
        /// an odd-length string and ParseHex throws. A 6-digit PIN gives 9 bytes and XOR throws on
        /// the length mismatch.
        /// </summary>
        private string GenPinBlock(string CardNbr, string PIN)
        {
            string ZPK = Global.getInstance().ZPK;
            // For PIN "1234" this gives "041234FFFFFFFFFF": 2 + 4 + 10 = 16 hex digits, which is 8
            // bytes.
            string expandedPin = string.Format("{0}{1}{2}", "04", PIN, "FFFFFFFFFF");
            // Takes the 12 digits that come before the last digit of the card number. For
            // "1111222233334444" (16 digits) the substring starts at index 3 and gives
            // "122223333444", padded to "0000122223333444". A card number shorter than 13
            // characters throws here.
            string expandedPan = string.Format("{0}{1}", "0000", CardNbr.Substring(CardNbr.Length - 13, 12));
            // Continuing the example: 04 12 34 FF FF FF FF FF XOR 00 00 12 22 23 33 34 44 gives 04
            // 12 26 DD DC CC CB BB, which is then encrypted.
            byte[] clearPinBlock = XOR(ParseHex(expandedPin), ParseHex(expandedPan));
            // The ZPK is held as hex text. For TripleDES the parsed key must be 16 or 24 bytes (32
            // or 48 hex digits), otherwise setting Key throws.
            var zpk = ParseHex(ZPK);
            byte[] encryptedPinBlock = TripleDes(zpk, clearPinBlock);
            // BitConverter writes upper-case hex pairs separated by dashes. With the dashes
            // removed, 8 bytes become 16 characters.
            string encryptedPinBlockHex = BitConverter.ToString(encryptedPinBlock).Replace("-", "");
            byte[] textBytes = Encoding.UTF8.GetBytes(encryptedPinBlockHex);
            // The Base64 encodes the 16 ASCII characters of the hex text, not the raw ciphertext
            // bytes. 16 bytes encode to 24 Base64 characters.
            return Convert.ToBase64String(textBytes);
        }

        /// <summary>
        /// Converts hex text to bytes, two digits per byte, with an optional "0x" prefix. "0A1F"
        /// gives {0x0A, 0x1F}, and so does "0x0A1F". Upper and lower case are both accepted. Any
        /// other character throws ArgumentException from ParseNybble.
        /// </summary>
        public static byte[] ParseHex(string hex)
        {
            int offset = hex.StartsWith("0x") ? 2 : 0;
            // The length test includes the prefix. Since "0x" adds two characters, it does not
            // change whether the digit count is odd.
            if ((hex.Length % 2) != 0)
            {
                throw new ArgumentException("Invalid length: " + hex.Length);
            }

            // One byte for every two digits after the prefix. An empty string, or a lone "0x",
            // gives an empty array.
            byte[] ret = new byte[(hex.Length - offset) / 2];

            for (int i = 0; i < ret.Length; i++)
            {
                // The first digit becomes the high four bits. For "1F": 1 << 4 = 0x10, OR 0xF,
                // gives 0x1F.
                ret[i] = (byte)((ParseNybble(hex[offset]) << 4)
                                | ParseNybble(hex[offset + 1]));
                offset += 2;
            }

            return ret;
        }

        /// <summary>
        /// Maps one hex digit to its value from 0 to 15. For example, '7' gives 7, 'B' gives 11 and
        /// 'f' gives 15.
        /// </summary>
        private static int ParseNybble(char c)
        {
            switch (c)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    return c - '0';
                case 'A':
                case 'B':
                case 'C':
                case 'D':
                case 'E':
                case 'F':
                    return c - 'A' + 10;
                case 'a':
                case 'b':
                case 'c':
                case 'd':
                case 'e':
                case 'f':
                    return c - 'a' + 10;
            }
            // Reached only for characters outside 0-9, A-F and a-f.
            throw new ArgumentException("Invalid hex digit: " + c);
        }

        /// <summary>
        /// XORs two arrays byte by byte into a new array. Both must be the same length, otherwise
        /// it throws. Empty inputs give an empty result. Neither input is changed.
        /// </summary>
        public static byte[] XOR(byte[] arr1, byte[] arr2)
        {
            if (arr1.Length != arr2.Length)
            {
                throw new ArgumentException("arr1 and arr2 are not the same length");
            }
            byte[] result = new byte[arr1.Length];
            for (int i = 0; i < arr1.Length; i++)
            {
                result[i] = (byte)(arr1[i] ^ arr2[i]);
            }
            return result;
        }

        /// <summary>
        /// 3DES encryption in ECB mode with no padding. The input length must be a multiple of 8
        /// bytes, and the output has the same length, so the 8-byte PIN block stays 8 bytes. The
        /// key must be a valid TripleDES key.
        /// </summary>
        public static byte[] TripleDes(byte[] key, byte[] inputBuffer)
        {
            using (TripleDESCryptoServiceProvider transform = new TripleDESCryptoServiceProvider())
            {
                transform.Key = key;
                transform.Mode = CipherMode.ECB;
                transform.Padding = PaddingMode.None;

                using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, transform.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    csEncrypt.Write(inputBuffer, 0, inputBuffer.Length);
                    csEncrypt.Flush();
                    // The output is read from the memory stream while the crypto stream is still
                    // open, after the Write of whole blocks and the Flush above.
                    return msEncrypt.ToArray();
                }
            }
        }


        /// <summary>
        /// Loads holiday dates on or after DateFrom in ascending order, reading each stored value
        /// with the format yyyyMMdd. It returns an empty list when there are none. It returns null
        /// when any row is NULL, when any row does not parse, or when the query fails, so one bad
        /// row discards the whole list.
        /// </summary>
        public List<DateTime> getHolidays(string DateFrom)
        {
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            SqlDataReader retReader = null;
            List<DateTime> arrDateTime = null;

            try
            {
                Global.getInstance().Log("", 0, "getHolidays", "START", "DateFrom", DateFrom);


                dbConn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // DateFrom is passed as text, so ">=" compares in the column's own type.
                // calculateExpectedWaitingHoursOfForgotPIN passes yyyyMMdd text, which sorts
                // correctly as text.
                string query = @"select Date from Holiday where Date>=@Date order by Date asc";
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("", 0, "getHolidays", "DBConnection","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();

                cmd.CommandText = query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Date", DateFrom);
                retReader = cmd.ExecuteReader();
                string logError = "";
                if (retReader.HasRows)
                {
                    arrDateTime = new List<DateTime>();
                    while (retReader.Read())
                    {
                        // A NULL date discards everything read so far and ends the loop, so the
                        // caller gets null.
                        if (retReader["Date"] == DBNull.Value)
                        {
                            arrDateTime = null;
                            break;
                        }
                        try
                        {
                            // A value such as "20240230" or "2024-01-01" fails ParseExact. With
                            // tracing on, the failing value goes into the log line below.
                            arrDateTime.Add(DateTime.ParseExact(retReader["Date"].ToString(), "yyyyMMdd", null));
                        }
                        catch(Exception ex1)
                        {
                            if (Global.getInstance().isTrace)
                                logError = "Date:" + retReader["Date"].ToString() + ", Exception: " + ex1.Message;
                            arrDateTime = null;
                            break;
                        }
                    }
                }
                else
                {
                    // No holidays from DateFrom onward gives an empty list, which callers treat as
                    // "no holiday".
                    arrDateTime = new List<DateTime>();
                }
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log("", 0, "getHolidays", "DBConnection", "Closed", "LogError", logError  );

                Global.getInstance().Log("", 0, "getHolidays", "END", arrDateTime == null ? "null" : Global.getInstance().serializeToJSON(arrDateTime));

                return arrDateTime;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "getHolidays", "ERROR", "Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }
        }
        /// <summary>
        /// Estimates the hours until a PIN SMS, starting from the configured
        /// ExpectedWaitingTimeForPINSMS. It finds the schedule entry for the request's weekday. If
        /// the day is a weekend, or the day's last check time has passed, or the day is a holiday,
        /// it moves forward one day at a time until isHoliday answers "FALSE". It then adds the
        /// hours from the request to the first check time still ahead on that day. It returns the
        /// total as text, a descriptive error text, or "error" on an exception.
        /// </summary>
        public string calculateExpectedWaitingHoursOfForgotPIN(DateTime dateOfRequest)
        {
            try
            {
                string result = "";
                Global.getInstance().Log("", 0, "calculateExpectedWaitingHoursOfForgotPIN", "START", "dateOfRequest", dateOfRequest.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                
                // Base waiting hours from configuration. Everything below only adds to this value.
                double totalHours = Global.getInstance().cardConfig.ExpectedWaitingTimeForPINSMS;

                // Holidays from the request day onward. The date is formatted as yyyyMMdd to match
                // what getHolidays compares against.
                List<DateTime> arrHolidays = getHolidays(dateOfRequest.ToString("yyyyMMdd"));
                if (arrHolidays != null)
                {

                    // Schedule entries are matched on the English weekday name, trimmed and
                    // upper-cased on both sides, so "monday " in the configuration matches Monday.
                    Predicate<CardEvents_Schedule> predicateScheduleFind = delegate (CardEvents_Schedule s) { return s.Day.ToUpper().Trim() == dateOfRequest.DayOfWeek.ToString().ToUpper().Trim(); };
                    CardEvents_Schedule journeeForDateOfRequest = Global.getInstance().cardEvents_Schedules.Find(predicateScheduleFind);
                    if (journeeForDateOfRequest != null)
                    {
                        bool alreadyPassed = false;
                        if (!journeeForDateOfRequest.isWeekend)
                        {
                            // The day's last check time is Journee2, or Journee1 when Journee2 is
                            // empty. It must be HH:mm text, otherwise ParseExact throws and
                            // "error" is returned.
                            string lastCheckTime = string.IsNullOrEmpty(journeeForDateOfRequest.Journee2) ? journeeForDateOfRequest.Journee1 : journeeForDateOfRequest.Journee2;
                            DateTime dtJourneeForDateOfRequest = DateTime.ParseExact(lastCheckTime, "HH:mm", null);
                            DateTime journeeForDateOfRequestFullDate = new DateTime(dateOfRequest.Year, dateOfRequest.Month, dateOfRequest.Day, dtJourneeForDateOfRequest.Hour, dtJourneeForDateOfRequest.Minute, 0);
                            // A request made exactly at the last check time counts as already
                            // passed.
                            if (dateOfRequest >= journeeForDateOfRequestFullDate)
                            {
                                alreadyPassed = true;
                            }
                        }
                        else
                        {
                            // A weekend entry counts as already passed whatever the time, so the
                            // search moves to a later day.
                            alreadyPassed = true;
                        }

                        DateTime effectiveDateOfRequest = dateOfRequest;
                        string isDateOfRequestEffectiveHoliday = dateOfRequest.isHoliday(arrHolidays);
                        // isHoliday returns text. "ERROR" in any case, or an empty answer, stops
                        // the calculation with "Is holiday returned an error".
                        if (!string.IsNullOrEmpty(isDateOfRequestEffectiveHoliday) && !(isDateOfRequestEffectiveHoliday.ToUpper().Equals("ERROR")))
                        {
                            bool hasError = false;
                            // On a holiday or after the last check, the search starts from the
                            // next day and keeps going until isHoliday answers "FALSE". An "ERROR"
                            // or empty answer on the way sets hasError. Whether a weekend date can
                            // end the search depends only on what isHoliday answers for it.
                            if (isDateOfRequestEffectiveHoliday.ToUpper().Equals("TRUE") || alreadyPassed)
                            {
                                bool stop = false;
                                DateTime dtTempDayX = dateOfRequest;
                                while (!stop)
                                {
                                    dtTempDayX = dtTempDayX.AddDays(1);
                                    string isTempDateHoliday = dtTempDayX.isHoliday(arrHolidays);
                                    if (!string.IsNullOrEmpty(isTempDateHoliday) && !(isTempDateHoliday.ToUpper().Equals("ERROR")))
                                    {
                                        if (isTempDateHoliday.ToUpper().Equals("FALSE"))
                                        {
                                            effectiveDateOfRequest = dtTempDayX;
                                            stop = true;
                                        }
                                    }
                                    else
                                    {
                                        hasError = true;
                                        break;
                                    }


                                }
                            }

                            if (!hasError)
                            {
                                // The schedule is looked up again for the effective day, and both
                                // check times are placed on that date. An empty Journee2 makes
                                // both times the same.
                                Predicate<CardEvents_Schedule> predicateScheduleFind2 = delegate (CardEvents_Schedule s) { return s.Day.ToUpper().Trim() == effectiveDateOfRequest.DayOfWeek.ToString().ToUpper().Trim(); };
                                CardEvents_Schedule journeeForEffectiveDateOfRequest = Global.getInstance().cardEvents_Schedules.Find(predicateScheduleFind2);
                                DateTime dtJournee1 = DateTime.ParseExact(journeeForEffectiveDateOfRequest.Journee1, "HH:mm", null);
                                DateTime dtJournee2 = DateTime.ParseExact(string.IsNullOrEmpty(journeeForEffectiveDateOfRequest.Journee2) ? journeeForEffectiveDateOfRequest.Journee1 : journeeForEffectiveDateOfRequest.Journee2, "HH:mm", null);
                                DateTime journee1FullDate = new DateTime(effectiveDateOfRequest.Year, effectiveDateOfRequest.Month, effectiveDateOfRequest.Day, dtJournee1.Hour, dtJournee1.Minute, 0);
                                DateTime journee2FullDate = new DateTime(effectiveDateOfRequest.Year, effectiveDateOfRequest.Month, effectiveDateOfRequest.Day, dtJournee2.Hour, dtJournee2.Minute, 0);
                                // The hours added are measured from the original request time, not
                                // from the effective day. Example with a base of 24: a request at
                                // 10:00 on a working day with checks at 09:00 and 15:00 adds 15 -
                                // 10 = 5, giving 29. A request at 16:00 moves to the next working
                                // day's 09:00 check and adds 17, giving 41. Both land in
                                // processCard's "2" bucket.
                                if (dateOfRequest <= journee2FullDate)
                                {
                                    totalHours = totalHours + (dateOfRequest < journee1FullDate ? journee1FullDate.Subtract(dateOfRequest).TotalHours : journee2FullDate.Subtract(dateOfRequest).TotalHours);
                                    // The total is returned as text. processCard reads it back
                                    // with decimal.TryParse.
                                    result = totalHours.ToString();
                                }
                                else
                                {
                                    result = "Wrong algorithm: dateOfRequest cannot be greater than journee2FullDate since the check on isLast journee passed was already made";
                                }
                            }
                            else
                            {
                                result = "Error while checking next business date";
                            }
                        }
                        else
                        {
                            result = "Is holiday returned an error";

                        }
                    }
                    else
                    {
                        result = "Could not get the dateOfRequest's schedule";
                    }

                }
                else
                {
                    // These error texts do not parse as numbers, so processCard turns any of them
                    // into flag 210.
                    result = "Could not get holidays";
                }


                Global.getInstance().Log("", 0, "calculateExpectedWaitingHoursOfForgotPIN", "END", "result", result);
                return result;

            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "calculateExpectedWaitingHoursOfForgotPIN", "ERROR", "Exception message : " + ex.Message);
                return "error";
            }

        }

        /// <summary>
        /// Answers "YES" when the user already has a "ResetPIN" request for this card with status
        /// Requested, Pending or Approved, made within the last resetPINRequests_DaysFrequency
        /// days. It answers "NO" otherwise and "error" on an exception. Only the first card in the
        /// list is used, for both UserID and CardID.
        /// </summary>
        public string ResetPinAlreadyRequested(List<UserCard> userCardLst)
        {
            SqlConnection dbConn = null;

            try
            {
                Global.getInstance().Log("", userCardLst[0].UserID, "ResetPinAlreadyRequestedT", "Start", "UserCardLst count", userCardLst.Count().ToString());
                string result = string.Empty;
                dbConn = new SqlConnection(conString);

                

                string query = @"Select UserID from User_Cards_Requests where UserID = @UserID and Event = @Event and 
CardID = @CardID and Status in ( @Status1, @Status2,@Status3) 
and DateRequested between @DateRequestedFrom and @DateRequestedTo";
                using (SqlCommand cmd = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.AddWithValue("@UserID", userCardLst[0].UserID);
                    cmd.Parameters.AddWithValue("@Event", "ResetPIN");
                    cmd.Parameters.AddWithValue("@CardID", userCardLst[0].CardID);
                    cmd.Parameters.AddWithValue("@Status1", "Requested");
                    cmd.Parameters.AddWithValue("@Status2", "Pending");
                    cmd.Parameters.AddWithValue("@Status3", "Approved");
                    // The window bounds are yyMMddHHmmss text. BETWEEN then compares them with
                    // DateRequested in the column's type, which matches correctly only when the
                    // column holds the same 12-character layout. With a frequency of 7, the window
                    // runs from the same clock time seven days back up to now.
                    cmd.Parameters.AddWithValue("@DateRequestedFrom", DateTime.Now.AddDays(-(Global.getInstance().cardConfig.resetPINRequests_DaysFrequency)).ToString("yyMMddHHmmss"));
                    cmd.Parameters.AddWithValue("@DateRequestedTo", DateTime.Now.ToString("yyMMddHHmmss"));

                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", userCardLst[0].UserID, "ResetPinAlreadyRequested", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();
                    SqlDataReader retReader = cmd.ExecuteReader();
                    // Any matching row gives "YES". The rows themselves are not read.
                    if (retReader.HasRows)
                    {
                        result = "YES";
                    }
                    else
                    {
                        result = "NO";
                    }
                    dbConn.Close();
                    if (Global.getInstance().isTrace)
                        Global.getInstance().Log("", userCardLst[0].UserID, "ResetPinAlreadyRequested", "DBConnection", "State", "Closed");

                }

                Global.getInstance().Log("", userCardLst[0].UserID, "ResetPinAlreadyRequested", "End", "Result", result);
                return result;


            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", userCardLst[0].UserID, "ResetPinAlreadyRequested", "Error", "Exception Message", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }

        }

        /// <summary>
        /// Answers "YES" when User_CardPIN has a row for the user, created within the last
        /// changePIN_HoursFrequency hours, with both OldPin and NewPIN set. It answers "NO"
        /// otherwise and "error" on an exception. processCard needs "NO" here before a request 2
        /// can go ahead.
        /// </summary>
        public string ChangePINAlreadyRequested(int UserID)
        {
            SqlConnection dbConn = null;

            try
            {
                Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested", "Start", "UserID", UserID.ToString());
                string result = string.Empty;
                dbConn = new SqlConnection(conString);



                string query = @"Select UserID from User_CardPIN where UserID = @UserID 
 and DateCreated between @DateCreatedFrom and @DateCreatedTo and OldPin is not null and NewPIN is not null";
                using (SqlCommand cmd = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    // Same yyMMddHHmmss text window as the reset check, measured in hours. For
                    // example, 24 covers the same clock time yesterday up to now.
                    cmd.Parameters.AddWithValue("@DateCreatedFrom", DateTime.Now.AddHours(-(Global.getInstance().cardConfig.changePIN_HoursFrequency)).ToString("yyMMddHHmmss"));
                    cmd.Parameters.AddWithValue("@DateCreatedTo", DateTime.Now.ToString("yyMMddHHmmss"));

                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();
                    SqlDataReader retReader = cmd.ExecuteReader();
                    if (retReader.HasRows)
                    {
                        result = "YES";
                    }
                    else
                    {
                        result = "NO";
                    }
                    dbConn.Close();
                    if (Global.getInstance().isTrace)
                        Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested", "DBConnection", "State", "Closed");

                }

                Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested", "End", "Result", result);
                return result;


            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested", "Error", "Exception Message", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }

        }

        /// <summary>
        /// Records a change-PIN request for the user with the current time. It returns "True" when
        /// exactly one row was inserted, "False" for any other count, and "error" on an exception.
        /// ChangePINAlreadyRequested_OnFirstCall reads these rows back.
        /// </summary>
        public string PushChangePINRequests(int UserID)
        {
            SqlCommand cmd = null;
            SqlConnection dbConn = null;

            try
            {
                dbConn = new SqlConnection(conString);
                Global.getInstance().Log(Session, UserID, "PushChangePINRequests", "START", "UserID");

                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "PushChangePINRequests", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();
                cmd = dbConn.CreateCommand();
                cmd.Connection = dbConn;
                cmd.CommandText = "INSERT INTO User_Cards_ChangePINRequest (UserID,DateCreated) VALUES (@UserID,@DateCreated)";
                cmd.Parameters.Clear();
                // Written as 17-digit yyyyMMddHHmmssfff text, the same layout
                // ChangePINAlreadyRequested_OnFirstCall uses for its window, so the two compare
                // consistently.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@UserID", UserID);
                int count = cmd.ExecuteNonQuery();
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, UserID, "PushChangePINRequests", "DBConnection", "State", "Closed");
                Global.getInstance().Log(Session, UserID, "PushChangePINRequests", "End", "rowsAffected", count.ToString());
                // bool.ToString gives "True" or "False" with a capital first letter. Callers have
                // to compare against that spelling.
                return (count == 1).ToString();

            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, UserID, "PushChangePINRequests", "Exception", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }

        }

        /// <summary>
        /// Returns the DateRequested text of the user's latest "ResetPIN" request, with status
        /// Requested, Pending or Approved, for the card whose stored CardNumber equals the value
        /// passed. It returns "NOREQUESTS" when there is none and "error" on an exception.
        /// CardNumber is compared as given, so it must be in the same form as the stored value.
        /// </summary>
        public string GetLatestResetPINRequestDate(int UserID, string CardNumber)
        {
            SqlConnection dbConn = null;

            try
            {
                Global.getInstance().Log("", UserID, "GetLatestResetPINRequestDate", "Start", "UserID", UserID.ToString());
                string result = "";
                dbConn = new SqlConnection(conString);

                string query = @"Select top 1 ucr.DateRequested from User_Cards_Requests ucr 
inner join User_Cards uc on uc.CardID=ucr.CardID 
where ucr.UserID = @UserID and ucr.Event = @Event and uc.CardNumber = @CardNumber and ucr.Status in (@Status1, @Status2, @Status3) 
order by ucr.DateRequested desc";

                using (SqlCommand cmd = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    cmd.Parameters.AddWithValue("@Event", "ResetPIN");
                    cmd.Parameters.AddWithValue("@CardNumber", CardNumber);
                    cmd.Parameters.AddWithValue("@Status1", "Requested");
                    cmd.Parameters.AddWithValue("@Status2", "Pending");
                    cmd.Parameters.AddWithValue("@Status3", "Approved");



                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", UserID, "GetLatestResetPINRequestDate", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();
                    SqlDataReader retReader = cmd.ExecuteReader();
                    if (retReader.HasRows)
                    {
                        retReader.Read();
                        // A NULL DateRequested is replaced by the current time as yyMMddHHmmss, so
                        // the caller gets a date-shaped string either way.
                        result = retReader["DateRequested"] == DBNull.Value ? DateTime.Now.ToString("yyMMddHHmmss") : retReader["DateRequested"].ToString();
                    }
                    else
                    {
                        result = "NOREQUESTS";
                    }
                    dbConn.Close();
                    if (Global.getInstance().isTrace)
                        Global.getInstance().Log("", UserID, "GetLatestResetPINRequestDate", "DBConnection", "State", "Closed");


                }

                Global.getInstance().Log("", UserID, "GetLatestResetPINRequestDate", "End", "Result", result);


                return result;


            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", UserID, "GetLatestResetPINRequestDate", "Error", "Exception Message", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }

        }

        /// <summary>
        /// Answers "YES" when a change-PIN request from PushChangePINRequests exists for the user
        /// within the last changePIN_MinutesFrequency_OnFirstCall minutes. It answers "NO"
        /// otherwise and "error" on an exception.
        /// </summary>
        public string ChangePINAlreadyRequested_OnFirstCall(int UserID)
        {
            SqlConnection dbConn = null;

            try
            {
                Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested_OnFirstCall", "Start", "UserID", UserID.ToString());
                string result = string.Empty;
                dbConn = new SqlConnection(conString);



                string query = @"Select UserID from User_Cards_ChangePINRequest where UserID = @UserID 
 and DateCreated between @DateCreatedFrom and @DateCreatedTo";
                using (SqlCommand cmd = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    // The window uses the same 17-digit yyyyMMddHHmmssfff layout that
                    // PushChangePINRequests writes. With 5 minutes, only requests made since the
                    // same clock time five minutes ago count.
                    cmd.Parameters.AddWithValue("@DateCreatedFrom", DateTime.Now.AddMinutes(-(Global.getInstance().cardConfig.changePIN_MinutesFrequency_OnFirstCall)).ToString("yyyyMMddHHmmssfff"));
                    cmd.Parameters.AddWithValue("@DateCreatedTo", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested_OnFirstCall", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();
                    SqlDataReader retReader = cmd.ExecuteReader();
                    if (retReader.HasRows)
                    {
                        result = "YES";
                    }
                    else
                    {
                        result = "NO";
                    }
                    dbConn.Close();
                    if (Global.getInstance().isTrace)
                        Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested_OnFirstCall", "DBConnection", "State", "Closed");

                }

                Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested_OnFirstCall", "End", "Result", result);
                return result;


            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", UserID, "ChangePINAlreadyRequested_OnFirstCall", "Error", "Exception Message", ex.Message);
                return "error";
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }

        }

        /// <summary>
        /// Calls the stored procedure GetMCCAndMerchantName for a transaction ID. It returns the
        /// CardID paired with the merchant type and merchant name wrapped in AdditionalInfo. With
        /// no rows, or on an exception before a row was read, the pair is (0, null).
        /// </summary>
        public KeyValuePair<int,AdditionalInfo> getMCCAndMerchantName(long TranSimID)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;

            KeyValuePair<int, AdditionalInfo> result = new KeyValuePair<int, Models.AdditionalInfo>(0,null);
            string ret = "";

            #endregion
            try
            {
                #region transaction
                Global.getInstance().Log("", 0, "getMCCAndMerchantName","Start", "transimID", TranSimID.ToString());
                cmd = new SqlCommand();
                dbConn = new SqlConnection(conString);
                cmd.CommandText = "GetMCCAndMerchantName";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                // The numeric ID is passed to the procedure as a string.
                cmd.Parameters.AddWithValue("@TranSimID", TranSimID.ToString());
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();

                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "getMCCAndMerchantName", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();

                SqlDataReader retReader = cmd.ExecuteReader();
                int count = 0;

                AdditionalInfo additionalInfo = null;
                MerchantDetails merchantDetails = null;
                CardAcceptorNameAndLocation cardAcceptorNameAndLocation = null;
                
                if (retReader.HasRows)
                {
                    additionalInfo = new AdditionalInfo();
                    merchantDetails = new MerchantDetails();
                    cardAcceptorNameAndLocation = new CardAcceptorNameAndLocation();
                    // One set of objects is filled in again on every row, so when several rows
                    // come back the result holds the last row's values.
                    while (retReader.Read())
                    {
                        int CardID = retReader["CardID"] == DBNull.Value ? 0 : int.Parse(retReader["CardID"].ToString());
                        merchantDetails.MerchantType = retReader["MerchantType"] == DBNull.Value ? "" : retReader["MerchantType"].ToString();
                        cardAcceptorNameAndLocation.InstitutionMerchantNameConsumerName = retReader["MerchantName"] == DBNull.Value ? "" : retReader["MerchantName"].ToString();
                        merchantDetails.CardAcceptorNameAndLocation = cardAcceptorNameAndLocation;
                        additionalInfo.merchantDetails = merchantDetails;
                        result = new KeyValuePair<int, AdditionalInfo>(CardID,additionalInfo);
                        count++;
                    }
                }

                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "getMCCAndMerchantName", "DBConnection", "State", "Closed");
                
                // The row count only changes the log text. Returning more than one row still
                // returns the last row, not null.
                if (count > 1)
                    ret = "Null, More than 1 row returned";
                else if (count == 1)
                {
                    ret = Global.getInstance().serializeToJSON(result);
                }
                else
                    ret = "Null, AddInfo Not Found";

                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "getMCCAndMerchantName", "End", "Returned", ret);


                return result;
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "getMCCAndMerchantName", "Error", "Exception Message", ex.Message);
                // The result may already hold a row read before the exception occurred.
                return result;
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Answers "YES" when an Active blacklist entry exists for this CardID, MCC and merchant
        /// name, and "NO" otherwise. It returns null, not "error", on an exception, so callers have
        /// to check for null separately.
        /// </summary>
        public string CheckMerchantIFBlocked(int CardID, int MCC, string MerchantName)
        {
            SqlConnection dbConn = null;

            try
            {
                Global.getInstance().Log("", 0, "CheckMerchantIFBlocked", "Start", "CardID :", CardID.ToString(), "MCC :", MCC.ToString(), "MerchantName ", MerchantName);
                string result = string.Empty;
                dbConn = new SqlConnection(conString);



                string query = @"Select * from User_Cards_MerchantBlacklist where CardID = @CardID 
 and MCC = @MCC and MerchantName = @MerchantName and Status = @Status";
                using (SqlCommand cmd = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.AddWithValue("@CardID", CardID);
                    cmd.Parameters.AddWithValue("@MCC", MCC);
                    // The merchant name must match the stored text exactly as the database
                    // compares it.
                    cmd.Parameters.AddWithValue("@MerchantName", MerchantName);
                    cmd.Parameters.AddWithValue("@Status", "Active");

                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", 0, "CheckMerchantIFBlocked", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();
                    SqlDataReader retReader = cmd.ExecuteReader();
                    if (retReader.HasRows)
                    {
                        result = "YES";
                    }
                    else
                    {
                        result = "NO";
                    }
                    dbConn.Close();
                    if (Global.getInstance().isTrace)
                        Global.getInstance().Log("", 0, "CheckMerchantIFBlocked", "DBConnection", "State", "Closed");

                }

                Global.getInstance().Log("", 0, "CheckMerchantIFBlocked", "End", "Result", result);
                return result;


            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "CheckMerchantIFBlocked", "Error", "Exception Message", ex.Message);
                return null;
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Adds an Active blacklist entry with BOStatus "Pending" for the card, MCC and merchant.
        /// It returns "True" when one row was inserted, "False" for any other count, and null on an
        /// exception. It does not check whether an entry already exists. CheckMerchantIFBlocked is
        /// the lookup for that.
        /// </summary>
        public string PushDataIntoDB(int CardID,int MCC,string MerchantName)
        {
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            dbConn = new SqlConnection(conString);
            cmd = new SqlCommand();

            try
            {
                Global.getInstance().Log(Session, 0, "PushDataIntoDB", "START", "CardID = " + CardID + " ,MCC = " + MCC + " , MerchantName = " + MerchantName);

                string result = string.Empty;
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("", 0, "PushDataIntoDB", "DBConnection","State","Opened");
                    // This first open and close only tests that a connection can be made. A
                    // failure here is caught and returns null before anything is inserted.
                    dbConn.Open();
                }
                else
                    dbConn.Open();

                dbConn.Close();
                // The insert runs on a new connection. The finally block closes this second
                // connection.
                dbConn = new SqlConnection(conString);
                string query = @"Insert into User_Cards_MerchantBlacklist (CardID,MCC,MerchantName,Status,BOStatus,DateCreated) values (@CardID,@MCC,@MerchantName,@Status,@BOStatus,@DateCreated)";


                using (SqlCommand cmdInsert = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.Clear();
                    cmdInsert.Parameters.AddWithValue("@CardID", CardID);
                    cmdInsert.Parameters.AddWithValue("@MCC", MCC);
                    cmdInsert.Parameters.AddWithValue("@MerchantName", MerchantName);
                    cmdInsert.Parameters.AddWithValue("@Status", "Active");
                    cmdInsert.Parameters.AddWithValue("@BOStatus", "Pending");
                    // DateCreated uses the same 17-digit yyyyMMddHHmmssfff text layout as the
                    // other records this class writes.
                    cmdInsert.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    cmdInsert.Connection = dbConn;
                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", 0, "PushDataIntoDB", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();

                    int count = cmdInsert.ExecuteNonQuery();

                    // bool.ToString produces "True" or "False".
                    result = (count == 1).ToString();

                }

                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "PushDataIntoDB", "DBConnection", "State", "Closed");

                Global.getInstance().Log("", 0, "PushDataIntoDB", "End", "result : ", result);
                return result;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "PushDataIntoDB", "Error", "Exception Message", ex.Message);
                return null;
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Returns the CardID of one Active card on the user's wallet accounts. It returns 0 when
        /// none is found or the value is NULL, and -1 on an exception. Without an ORDER BY, a user
        /// with several active cards may get any one of them.
        /// </summary>
        public int GetCardIDFromDB(int UserID)
        {
            #region variable declarations
            SqlCommand cmd = null;
            SqlConnection dbConn = null;
            int retData = 0;

            #endregion
            try
            {
                #region transaction
                Global.getInstance().Log("", UserID, "GetCardIDFromDB", "Start", "UserID", UserID.ToString());
                cmd = new SqlCommand();
                dbConn = new SqlConnection(conString);
                // "top 1" limits the result to a single row, so the loop below runs at most once.
                string query = @"select top 1 uc.CardID from  wallets w
                                 inner join User_Cards uc on w.AcctNo=uc.AcctNo and uc.Status='Active'
                                 where w.UserID =@UserID";
                cmd.CommandText = query;
                cmd.Parameters.Clear();
                // UserID is passed as a string parameter, and the database converts it for the
                // comparison.
                cmd.Parameters.AddWithValue("@UserID", UserID.ToString());
                cmd.Connection = dbConn;
                cmd.Connection = dbConn;
                if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                    dbConn.Close();

                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "GetCardIDFromDB", "DBConnection","State","Opened");
                    dbConn.Open();
                }
                else
                    dbConn.Open();

                SqlDataReader retReader = cmd.ExecuteReader();
                UserCard UserCard = null;
                if (retReader.HasRows)
                {
                    UserCard = new UserCard();
                    while (retReader.Read())
                    {
                        UserCard.CardID = retReader["CardID"] == DBNull.Value ? 0 : int.Parse(retReader["CardID"].ToString());
                        retData = UserCard.CardID;
                    }
                }

                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "GetCardIDFromDB", "DBConnection", "State", "Closed");

                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "GetCardIDFromDB", "End", "Returned", retData.ToString());

                return retData;
                #endregion
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "GetCardIDFromDB", "Error", "Exception Message", ex.Message);
                // -1 tells an error apart from 0, which means no active card.
                return -1;
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }
        }

        /// <summary>
        /// Deactivates an Active blacklist entry for the card, MCC and merchant name by setting
        /// Status to "Inactive" and stamping DateModified. It returns "True" only when exactly one
        /// row changed. "False" covers both no match and several matching rows (those rows are
        /// still changed). It returns null on an exception.
        /// </summary>
        public string UpdateUserCards_MerchantBlackList(int CardID,BlackListMerchant blackListMerchant)
        {
            SqlConnection dbConn = null;

            try
            {
                Global.getInstance().Log(Session, 0, "UpdateUserCards_MerchantBlackList", "START", "BlackListMerchant :" + Global.getInstance().serializeToJSON(blackListMerchant));
                string result = string.Empty;
                dbConn = new SqlConnection(conString);
                string query = @"update User_Cards_MerchantBlacklist set Status = @Status, DateModified =@DateModified where CardID =@CardID and status='Active' and MCC =@MCC and MerchantName=@MerchantName";
                using (SqlCommand cmd = new SqlCommand(query, dbConn))
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@CardID", CardID);
                    cmd.Parameters.AddWithValue("@MCC", blackListMerchant.MCC);
                    cmd.Parameters.AddWithValue("@MerchantName", blackListMerchant.MerchantName);
                    cmd.Parameters.AddWithValue("@Status", "Inactive");
                    // DateModified uses the same 17-digit text layout as DateCreated in
                    // PushDataIntoDB.
                    cmd.Parameters.AddWithValue("@DateModified", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    cmd.Connection = dbConn;
                    if (null != dbConn && dbConn.State == System.Data.ConnectionState.Open)
                        dbConn.Close();

                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log("", 0, "UpdateUserCards_MerchantBlackList", "DBConnection","State","Opened");
                        dbConn.Open();
                    }
                    else
                        dbConn.Open();

                    Int32 count = cmd.ExecuteNonQuery();
                    // With two duplicate Active entries, both become Inactive, and the result is
                    // still "False" because the count is 2.
                    result = (count == 1).ToString();

                }
                dbConn.Close();
                if (Global.getInstance().isTrace)
                    Global.getInstance().Log(Session, 0, "UpdateUserCards_MerchantBlackList", "DBConnection", "State", "Closed");

                Global.getInstance().Log("", 0, "UpdateUserCards_MerchantBlackList", "End", "result : ", result);
                return result;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("", 0, "UpdateUserCards_MerchantBlackList", "Error", "Exception Message", ex.Message);
                return null;
            }
            finally
            {
                if (null != dbConn && dbConn.State == ConnectionState.Open)
                    dbConn.Close();
            }
        }

       

    }

}
