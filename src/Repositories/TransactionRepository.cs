using Newtonsoft.Json;
using velvoVel.Common;
using velvoVel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace velvoVel.Repositories
{
    /// <summary>
    /// Data access for the Transactions table and the balance tables it drives: User_Balance,
    /// Merchant_Balance, SysAccounts and User_Credit_Transaction. Each public method opens and
    /// closes its own connection. Session is only passed to the log calls as a tag.
    /// </summary>
    public class TransactionRepository
    {
        private string conString;
        public string Session { get; set; }

        /// <summary>
        /// The connection string is copied once at construction, so reassigning Global's conString
        /// later does not affect an instance that already exists.
        /// </summary>
        public TransactionRepository()
        {
            this.conString = Global.getInstance().conString;
        }

        /// <summary>
        /// Inserts one Transactions row and, depending on action and transaction.Status, a credit
        /// row, an additional-info row and up to two balance updates. All of these commit or roll
        /// back together. Returns "&lt;TranID&gt;!#!success" or "error". UserBalance is supplied by
        /// the caller and only feeds the credit-row arithmetic; it is never read from the database
        /// here.
        /// </summary>
        public string PushTransaction(string action, Transaction transaction, decimal UserBalance, User user = null, TransactionData transactionData = null)
        {


            SqlCommand com = null;

            SqlConnection con = null;
            SqlTransaction databaseTran = null;
            bool isThereAnError = false;
            string error = "";
            string Result = "";
            string balanceLog = "";
            // 0 stands for "no user" and is only used to tag log entries.
            int userId = (user == null) ? 0 : user.UserID;

            try
            {
                con = new SqlConnection(conString);
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, userId, "PushTransaction", "START", "Transaction", Global.getInstance().serializeToJSON(transaction),
                        "UserBalance", UserBalance.ToString(),
                        "user", Global.getInstance().serializeToJSON(user),
                    "transactionData", Global.getInstance().serializeToJSON(transactionData)
                    );
                }

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }


                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, userId, "PushTransaction", "DBConnection", "State", "Opened");
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                com = con.CreateCommand();
                // Every statement below runs through com, which is bound to this transaction. A
                // rollback therefore undoes the Transactions insert, the credit row, the
                // additional-info row and the balance updates as one unit.
                databaseTran = con.BeginTransaction("PushTransaction");
                com.Connection = con;
                com.Transaction = databaseTran;




                try
                {
                    // The ID comes from a separate connection outside databaseTran. The counter
                    // increment is committed on its own and is not undone when this transaction
                    // rolls back. A result of 0 means the ID could not be obtained, and nothing is
                    // written.
                    int TranID = GetTranIDonSimulation();
                    if (TranID == 0)
                    {
                        isThereAnError = true;
                    }


                    if (isThereAnError == false)
                    {
                        //command insert into transaction table
                        com.CommandText = "Declare @Result table(Result int) \r\n" +
                                "                                INSERT INTO [dbo].[Transactions] \r\n" +
                                "                                ([TranID],[TranSimID],[Type],[Status],[SenderID],[ReceiverID],[MerchantUserID],[SenderName],[ReceiverName],[SenderAccount],[ReceiverAccount],[SenderPhone],[ReceiverPhone],\r\n" +
                                "                                [SenderLocation],[ReceiverLocation],[SenderBankID],[ReceiverBankID],[Amount],[Tips],[Currency],[DrAmount],[CrAmount],[DrCurrency],[CrCurrency],[Rate],[CrossRate],[DrCharge],[CrCharge],\r\n" +
                                "                                [AuthenticationCode],[ChannelID],[TimeStampCreated],[TimeStampTreated],[ReferenceNo],[ErrCode],[ErrDesc], [ReasonForTransfer] ,[Comments],[isReconciled])            \r\n" +
                                "                                OUTPUT INSERTED.ID  into @Result VALUES\r\n" +
                                "                                (@TranID,@TranSimID,@Type,@Status,@SenderID,@ReceiverID,@MerchantUserID,@SenderName,@ReceiverName,@SenderAccount,@ReceiverAccount,@SenderPhone, @ReceiverPhone,\r\n" +
                                "                                @SenderLocation,@ReceiverLocation,@SenderBankID, @ReceiverBankID,@Amount, @Tips, @Currency, @DrAmount, @CrAmount, @DrCurrency,@CrCurrency, @Rate, @CrossRate, @DrCharge, @CrCharge, \r\n" +
                                "                                @AuthenticationCode,@ChannelID, @TimeStampCreated, @TimeStampTreated,@ReferenceNo, @ErrCode, @ErrDesc, @ReasonForTransfer , @Comments, @isReconciled)\r\n" +
                                "                                select top 1 result from @Result order by 1 desc";


                        // com is reused for every statement in this transaction, so parameters
                        // from the previous statement must be cleared first.
                        com.Parameters.Clear();
                        com.Parameters.AddWithValue("@TranID", TranID);
                        com.Parameters.AddWithValue("@TranSimID", transaction.TranSimID);
                        com.Parameters.AddWithValue("@Status", transaction.Status);
                        com.Parameters.AddWithValue("@MerchantUserID", transaction.MerchantUserID);
                        com.Parameters.AddWithValue("@Type", transaction.Type);
                        com.Parameters.AddWithValue("@SenderName", transaction.SenderName);
                        com.Parameters.AddWithValue("@ReceiverName", transaction.ReceiverName);
                        com.Parameters.AddWithValue("@SenderAccount", transaction.SenderAccount);
                        com.Parameters.AddWithValue("@ReceiverAccount", transaction.ReceiverAccount);
                        com.Parameters.AddWithValue("@SenderID", transaction.SenderID);
                        com.Parameters.AddWithValue("@ReceiverID", transaction.ReceiverID);
                        // AddWithValue does not send a C# null as SQL NULL. The optional text
                        // columns therefore map null or empty to DBNull explicitly. Fields passed
                        // directly, such as the names and accounts, must be non-null.
                        if (string.IsNullOrEmpty(transaction.SenderPhone))
                        {
                            com.Parameters.AddWithValue("@SenderPhone", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@SenderPhone", transaction.SenderPhone);
                        }

                        if (string.IsNullOrEmpty(transaction.ReceiverPhone))
                        {
                            com.Parameters.AddWithValue("@ReceiverPhone", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@ReceiverPhone", transaction.ReceiverPhone);
                        }

                        if (string.IsNullOrEmpty(transaction.SenderLocation))
                        {
                            com.Parameters.AddWithValue("@SenderLocation", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@SenderLocation", transaction.SenderLocation);
                        }

                        if (string.IsNullOrEmpty(transaction.ReceiverLocation))
                        {
                            com.Parameters.AddWithValue("@ReceiverLocation", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@ReceiverLocation", transaction.ReceiverLocation);
                        }

                        if (string.IsNullOrEmpty(transaction.SenderBankID))
                        {
                            com.Parameters.AddWithValue("@SenderBankID", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@SenderBankID", transaction.SenderBankID);
                        }

                        if (string.IsNullOrEmpty(transaction.ReceiverBankID))
                        {
                            com.Parameters.AddWithValue("@ReceiverBankID", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@ReceiverBankID", transaction.ReceiverBankID);
                        }


                        com.Parameters.AddWithValue("@Amount", transaction.Amount);
                        com.Parameters.AddWithValue("@Tips", transaction.Tips);
                        com.Parameters.AddWithValue("@Currency", transaction.Currency);
                        com.Parameters.AddWithValue("@DrAmount", transaction.DrAmount);
                        com.Parameters.AddWithValue("@CrAmount", transaction.CrAmount);
                        com.Parameters.AddWithValue("@DrCurrency", transaction.DrCurrency);
                        com.Parameters.AddWithValue("@CrCurrency", transaction.CrCurrency);
                        com.Parameters.AddWithValue("@Rate", transaction.Rate);
                        com.Parameters.AddWithValue("@CrossRate", transaction.CrossRate);
                        com.Parameters.AddWithValue("@DrCharge", transaction.DrCharge);
                        com.Parameters.AddWithValue("@CrCharge", transaction.CrCharge);
                        com.Parameters.AddWithValue("@ChannelID", transaction.ChannelID);
                        // The format yields 15 characters: two-digit year, month, day, hour,
                        // minute, second and milliseconds. The two values come from separate
                        // DateTime.Now calls and can differ by a millisecond.
                        string TimeStampCreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        string TimeStampTreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        com.Parameters.AddWithValue("@TimeStampCreated", TimeStampCreated);
                        com.Parameters.AddWithValue("@TimeStampTreated", TimeStampTreated);
                        com.Parameters.AddWithValue("@ReferenceNo", transaction.ReferenceNo);
                        com.Parameters.AddWithValue("@isReconciled", transaction.isReconciled);

                        /*                     Failure Meaning Code    */
                        com.Parameters.AddWithValue("@ErrCode", transaction.ErrCode);

                        if (string.IsNullOrEmpty(transaction.ReasonForTransfer))
                        {
                            com.Parameters.AddWithValue("@ReasonForTransfer", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@ReasonForTransfer", transaction.ReasonForTransfer);
                        }

                        //AuthenticationCode
                        if (string.IsNullOrEmpty(transaction.AuthenticationCode))
                        {
                            com.Parameters.AddWithValue("@AuthenticationCode", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@AuthenticationCode", transaction.AuthenticationCode);
                        }
                        if (string.IsNullOrEmpty(transaction.ErrDesc))
                        {
                            com.Parameters.AddWithValue("@ErrDesc", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@ErrDesc", transaction.ErrDesc);
                        }
                        if (string.IsNullOrEmpty(transaction.Comments))
                        {
                            com.Parameters.AddWithValue("@Comments", DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@Comments", transaction.Comments);
                        }

                        /*                                                                  insertion in database                     */

                        object o = com.ExecuteScalar();
                        // ExecuteScalar returns null when the batch yields no row, and
                        // Convert.ToInt32(null) gives 0. Both null and DBNull therefore end up as
                        // res <= 0, which counts as a failed insert.
                        int res = o == DBNull.Value ? 0 : Convert.ToInt32(o);
                        if (res <= 0)
                        {
                            isThereAnError = true;
                        }


                        if (isThereAnError == false)
                        {
                            int noOfRowsAffected = 1;

                            // A shortfall on an approved, non-merchant, non-settlement transaction
                            // records a Debit credit row. This applies when the debit exceeds the
                            // caller's balance, including a balance that is already zero or
                            // negative.
                            if (!(action.ToUpper().Trim().Equals("FEEMERCHANT")
                                || action.ToUpper().Trim().Equals("FEESETTLEMENT")
                                ) && transaction.Status.ToUpper().Equals("APPROVED") && ((UserBalance - transaction.DrAmount) < 0))
                            {
                                // With UserBalance 30 and DrAmount 100, the uncovered part is |30
                                // - 100| = 70. With UserBalance 0 or -20, the whole 100 is
                                // uncovered.
                                decimal existingUserBalance = 0;
                                if (UserBalance > 0)
                                {
                                    existingUserBalance = Math.Abs(UserBalance - transaction.DrAmount);
                                }
                                else
                                {
                                    existingUserBalance = transaction.DrAmount;
                                }

                                // This is the part of the debit covered by the existing balance.
                                // The examples give 100 - 70 = 30, and 100 - 100 = 0 when the
                                // balance was not positive.
                                decimal creditLimit = transaction.DrAmount - existingUserBalance;

                                com.CommandText = "Insert into User_Credit_Transaction (Trx_ID, Type, ValueOfCredit, AvailableAmount, DateCreated)\r\n" +
                                                                "                                                                values (@Trx_ID, @Type, @ValueOfCredit, @AvailableAmount, @DateCreated)";
                                com.Parameters.Clear();
                                // Trx_ID links to the identity ID returned by the Transactions
                                // insert, not to TranID.
                                com.Parameters.AddWithValue("@Trx_ID", res);
                                com.Parameters.AddWithValue("@Type", "Debit");
                                com.Parameters.AddWithValue("@ValueOfCredit", existingUserBalance);
                                com.Parameters.AddWithValue("@AvailableAmount", creditLimit);
                                com.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                noOfRowsAffected = com.ExecuteNonQuery();

                            }
                            // When the credit insert is skipped, the count stays at 1 and the step
                            // passes. Otherwise exactly one inserted row is required.
                            if (noOfRowsAffected != 1)
                            {
                                isThereAnError = true;
                            }

                            if (isThereAnError == false)
                            {
                                int res2 = 1;

                                // A reversal against a negative balance records a Credit credit
                                // row for the part of the refund that pays back the overdraft.
                                if (!(action.ToUpper().Trim().Equals("FEEMERCHANT")
                                    || action.ToUpper().Trim().Equals("FEESETTLEMENT")
                                    ) && transaction.Status.ToUpper().Equals("REVERSED") && (UserBalance < 0))
                                {
                                    // innerAmount is the smaller of DrAmount and |UserBalance|.
                                    // With UserBalance -70 and DrAmount 100, the sum is 30 > 0, so
                                    // innerAmount = 70 and existingCredit = 30. With UserBalance
                                    // -150, the sum is -50 <= 0, so innerAmount = 100 and
                                    // existingCredit = 0.
                                    var drCredit = transaction.DrAmount;
                                    decimal innerAmount = 0;
                                    if ((UserBalance + transaction.DrAmount) <= 0)
                                    {
                                        innerAmount = transaction.DrAmount;
                                    }
                                    else
                                    {
                                        innerAmount = Math.Abs(UserBalance);
                                    }
                                    decimal existingCredit = drCredit - innerAmount;



                                    com.CommandText = "Insert into User_Credit_Transaction (Trx_ID, Type, ValueOfCredit, AvailableAmount, DateCreated)\r\n" +
                                                                    "                                                                values (@Trx_ID, @Type, @ValueOfCredit, @AvailableAmount, @DateCreated)";
                                    com.Parameters.Clear();
                                    com.Parameters.AddWithValue("@Trx_ID", res);
                                    com.Parameters.AddWithValue("@Type", "Credit");
                                    com.Parameters.AddWithValue("@ValueOfCredit", innerAmount);
                                    com.Parameters.AddWithValue("@AvailableAmount", existingCredit);
                                    com.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    res2 = com.ExecuteNonQuery();


                                }
                                if (res2 != 1)
                                {
                                    isThereAnError = true;
                                }

                                if (isThereAnError == false)
                                {
                                    int inserted = 1;

                                    // Because of operator precedence, CARDPAYMENT qualifies on its
                                    // own, whatever its status. FEECARD qualifies only when
                                    // approved with a positive SupplementaryID. A non-numeric
                                    // SupplementaryID makes int.Parse throw, and the inner catch
                                    // rolls everything back.
                                    if (action.ToUpper().Trim().Equals("CARDPAYMENT") || (action.ToUpper().Trim().Equals("FEECARD") && transaction.Status.ToUpper().Trim().Equals("APPROVED") && !string.IsNullOrEmpty(transaction.SupplementaryID) && int.Parse(transaction.SupplementaryID) > 0))
                                    {
                                        AdditionalInfo additionalInfo = null;

                                        com.CommandText = "INSERT INTO [dbo].[Transactions_AdditionalInfo] \r\n" +
                                                          "                                ([TranSimID],[AdditionalInfo],[DateCreated], [SuppID])            \r\n" +
                                                          "                                VALUES\r\n" +
                                                       "                                (@TranSimID,@AdditionalInfo,@DateCreated, @SuppID)";
                                        com.Parameters.Clear();




                                        com.Parameters.AddWithValue("@TranSimID", transaction.TranSimID);

                                        // FEECARD rows store no JSON and carry the SuppID instead.
                                        // CARDPAYMENT rows store the card details as JSON and a
                                        // NULL SuppID.
                                        if (action.ToUpper().Trim().Equals("FEECARD"))
                                        {
                                            com.Parameters.AddWithValue("@AdditionalInfo", DBNull.Value);
                                        }
                                        else
                                        {
                                            // On this path transactionData and user must be
                                            // non-null. A null here throws, and the whole
                                            // transaction is rolled back.
                                            additionalInfo = new AdditionalInfo()
                                            {
                                                merchantDetails = transactionData.MerchantDetails,
                                                PAN = transactionData.CardNumber,
                                                ProductReference = user.ProductReference,
                                                AuthorizationLifeCycle = transactionData.AuthorizationLifeCycle,
                                                isHoldTransaction = transactionData.isHoldTransaction,
                                                POSEntry = transactionData.POSEntry
                                            };


                                            com.Parameters.AddWithValue("@AdditionalInfo",
                                            Global.getInstance().serializeToJSON(additionalInfo));
                                        }

                                        com.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                        if (action.ToUpper().Trim().Equals("FEECARD") && !string.IsNullOrEmpty(transaction.SupplementaryID) && int.Parse(transaction.SupplementaryID) > 0)
                                        {
                                            com.Parameters.AddWithValue("@SuppID", transaction.SupplementaryID);
                                        }
                                        else
                                        {
                                            com.Parameters.AddWithValue("@SuppID", DBNull.Value);
                                        }

                                        inserted = com.ExecuteNonQuery();

                                    }


                                    if (inserted != 1)
                                    {
                                        isThereAnError = true;
                                    }


                                    if (isThereAnError == false)
                                    {

                                        // First balance leg. Approved CARDPAYMENT, FEE and FEECARD
                                        // debit the user. Reversed fees take CrAmount back out of
                                        // the fees account. Approved FEESETTLEMENT and FEEMERCHANT
                                        // debit the merchant. Any other action and status pair
                                        // changes no balance here.
                                        SqlDataReader dr = null;
                                        Boolean okaydr = true;
                                        if ((action.ToUpper().Trim().Equals("CARDPAYMENT") && transaction.Status.ToUpper().Equals("APPROVED"))
                                            || (action.ToUpper().Trim().Equals("FEE") && transaction.Status.ToUpper().Trim().Equals("APPROVED"))
                                            || (action.ToUpper().Trim().Equals("FEECARD") && transaction.Status.ToUpper().Trim().Equals("APPROVED")))
                                        {
                                            /* Client */
                                            com.CommandText = "update User_Balance set   WS_DrBalance= coalesce (WS_DrBalance,0) + @WS_DrBalance, DateChanged=@DateChanged output inserted.WS_DrBalance where UserID=@UserID";

                                            com.Parameters.Clear();
                                            com.Parameters.AddWithValue("@UserID", transaction.SenderID);
                                            com.Parameters.AddWithValue("@WS_DrBalance", transaction.DrAmount);
                                            com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));

                                            balanceLog += "/UserID " + transaction.SenderID + ", CreditDr: " + transaction.DrAmount + ", WS_DrBalance:";
                                            // OUTPUT yields a row only when the WHERE clause
                                            // matched. No rows means there is no balance row for
                                            // this UserID, and the transaction is rolled back. The
                                            // reader must be closed before com runs again on this
                                            // connection.
                                            dr = com.ExecuteReader();
                                            if (!dr.HasRows)
                                            {
                                                okaydr = false;
                                                dr.Close();
                                            }
                                            else
                                            {
                                                okaydr = true;
                                                dr.Read();
                                                balanceLog += dr[0];
                                                dr.Close();
                                            }
                                        }
                                        /* Fees */
                                        else if ((action.ToUpper().Trim().Equals("FEE") && transaction.Status.ToUpper().Trim().Equals("REVERSED"))
                                            || (action.ToUpper().Trim().Equals("FEECARD") && transaction.Status.ToUpper().Trim().Equals("REVERSED"))
                                            || (action.ToUpper().Trim().Equals("FEEMERCHANT") && transaction.Status.ToUpper().Trim().Equals("REVERSED")))
                                        {
                                            com.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Fees output inserted.balance where description=@Description and AccountNo=@AccountNo";
                                            com.Parameters.Clear();
                                            com.Parameters.AddWithValue("@Fees", transaction.CrAmount);
                                            // The fees account is located by both Description and
                                            // AccountNo taken from Global.FeesAccount. If either
                                            // does not match, no row comes back and the step
                                            // fails.
                                            com.Parameters.AddWithValue("@Description", Global.getInstance().FeesAccount.Description);
                                            com.Parameters.AddWithValue("@AccountNo", Global.getInstance().FeesAccount.AccountNo);
                                            com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                            balanceLog += "/Fees Account , Debit: " + transaction.DrAmount + ", Balance:";
                                            dr = com.ExecuteReader();

                                            if (!dr.HasRows)
                                            {
                                                okaydr = false;
                                                dr.Close();
                                            }
                                            else
                                            {
                                                okaydr = true;
                                                dr.Read();
                                                balanceLog += dr[0];
                                                dr.Close();
                                            }
                                        }
                                        /* Settlement */
                                        else if ((action.ToUpper().Trim().Equals("FEESETTLEMENT") && transaction.Status.ToUpper().Trim().Equals("APPROVED")) || (action.ToUpper().Trim().Equals("FEEMERCHANT") && transaction.Status.ToUpper().Trim().Equals("APPROVED")))
                                        {
                                            /* Merchant */
                                            com.CommandText = "update Merchant_Balance set   WS_DrBalance= coalesce (WS_DrBalance,0) + @WS_DrBalance, DateChanged=@DateChanged output inserted.WS_DrBalance where MerchantID=@MerchantID";

                                            com.Parameters.Clear();
                                            // For settlement and merchant fees, SenderID holds the
                                            // MerchantID.
                                            com.Parameters.AddWithValue("@MerchantID", transaction.SenderID);
                                            com.Parameters.AddWithValue("@WS_DrBalance", transaction.DrAmount);
                                            com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                            balanceLog += "/MerchantID " + transaction.SenderID + ", CreditDr: " + transaction.DrAmount + ", WS_DrBalance:";
                                            dr = com.ExecuteReader();
                                            if (!dr.HasRows)
                                            {
                                                okaydr = false;
                                                dr.Close();
                                            }
                                            else
                                            {
                                                okaydr = true;
                                                dr.Read();
                                                balanceLog += dr[0];
                                                dr.Close();
                                            }
                                        }
                                        // okaydr starts true. A pair that matches none of the
                                        // branches above therefore passes and is committed without
                                        // a first-leg balance change.
                                        if (!okaydr)
                                        {
                                            isThereAnError = true;
                                        }
                                        if (isThereAnError == false)
                                        {
                                            SqlDataReader dr2 = null;
                                            Boolean okaydr2 = true;
                                            // Second balance leg. An approved card payment credits
                                            // the receiving merchant. A reversed merchant fee
                                            // credits the sending merchant. Approved fees and
                                            // settlements credit the fees account with CrAmount.
                                            // Reversed FEE and FEECARD credit the user.
                                            if ((action.ToUpper().Trim().Equals("CARDPAYMENT") && transaction.Status.ToUpper().Equals("APPROVED")) || (action.ToUpper().Trim().Equals("FEEMERCHANT") && transaction.Status.ToUpper().Trim().Equals("REVERSED")))
                                            {
                                                /* Merchant */
                                                com.CommandText = "update Merchant_Balance set   WS_CrBalance= coalesce (WS_CrBalance,0) + @WS_CrBalance, DateChanged=@DateChanged output inserted.WS_CrBalance where MerchantID=@MerchantID";

                                                com.Parameters.Clear();

                                                // The merchant and the amount depend on the action.
                                                // CARDPAYMENT uses ReceiverID and CrAmount; the
                                                // FEEMERCHANT reversal uses SenderID and DrAmount.
                                                com.Parameters.AddWithValue("@MerchantID", action.ToUpper().Trim().Equals("CARDPAYMENT") ? transaction.ReceiverID : transaction.SenderID);
                                                com.Parameters.AddWithValue("@WS_CrBalance", action.ToUpper().Trim().Equals("CARDPAYMENT") ? transaction.CrAmount : transaction.DrAmount);
                                                com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                                balanceLog += "/MerchantID " + (action.ToUpper().Trim().Equals("CARDPAYMENT") ? transaction.ReceiverID : transaction.SenderID) + ", CreditCr: " + (action.ToUpper().Trim().Equals("CARDPAYMENT") ? transaction.CrAmount : transaction.DrAmount) + ", WS_CrBalance:";
                                                dr2 = com.ExecuteReader();
                                                if (!dr2.HasRows)
                                                {
                                                    okaydr2 = false;
                                                    dr2.Close();
                                                }
                                                else
                                                {
                                                    okaydr2 = true;
                                                    dr2.Read();
                                                    balanceLog += dr2[0];
                                                    dr2.Close();
                                                }
                                            }
                                            // FEE =========================================================================
                                            else if ((action.ToUpper().Trim().Equals("FEE") && transaction.Status.ToUpper().Trim().Equals("APPROVED"))
                                                    || (action.ToUpper().Trim().Equals("FEECARD") && transaction.Status.ToUpper().Trim().Equals("APPROVED"))
                                                    || (action.ToUpper().Trim().Equals("FEEMERCHANT") && transaction.Status.ToUpper().Trim().Equals("APPROVED"))
                                                    || (action.ToUpper().Trim().Equals("FEESETTLEMENT") && transaction.Status.ToUpper().Trim().Equals("APPROVED")))
                                            {
                                                // This adds CrAmount to the fees account. The
                                                // reversal branch in the first leg subtracts the
                                                // same field.
                                                com.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance + @Fees output inserted.balance where description=@Description and AccountNo=@AccountNo";

                                                com.Parameters.Clear();
                                                com.Parameters.AddWithValue("@Fees", transaction.CrAmount);
                                                com.Parameters.AddWithValue("@Description", Global.getInstance().FeesAccount.Description);
                                                com.Parameters.AddWithValue("@AccountNo", Global.getInstance().FeesAccount.AccountNo);
                                                com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                                balanceLog += "/Fees Account , Credit: " + transaction.CrAmount + ", Balance:";
                                                dr2 = com.ExecuteReader();
                                                if (!dr2.HasRows)
                                                {
                                                    okaydr2 = false;
                                                    dr2.Close();
                                                }
                                                else
                                                {
                                                    okaydr2 = true;
                                                    dr2.Read();
                                                    balanceLog += dr2[0];
                                                    dr2.Close();
                                                }
                                            }
                                            else if ((action.ToUpper().Trim().Equals("FEECARD") && transaction.Status.ToUpper().Trim().Equals("REVERSED"))
                                                    || (action.ToUpper().Trim().Equals("FEE") && transaction.Status.ToUpper().Trim().Equals("REVERSED")))
                                            {
                                                /* Client */
                                                com.CommandText = "update User_Balance set   WS_CrBalance= coalesce (WS_CrBalance,0) + @WS_CrBalance, DateChanged=@DateChanged output inserted.WS_CrBalance where UserID=@UserID";

                                                com.Parameters.Clear();
                                                com.Parameters.AddWithValue("@UserID", transaction.SenderID);
                                                // This mirrors the approved FEE and FEECARD branch,
                                                // which added DrAmount to WS_DrBalance. A reversal
                                                // adds the same field to WS_CrBalance.
                                                com.Parameters.AddWithValue("@WS_CrBalance", transaction.DrAmount);
                                                com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                                balanceLog += "/UserID " + transaction.SenderID + ", CreditCr: " + transaction.DrAmount + ", WS_CrBalance:";
                                                dr2 = com.ExecuteReader();

                                                if (!dr2.HasRows)
                                                {
                                                    okaydr2 = false;
                                                    dr2.Close();
                                                }
                                                else
                                                {
                                                    okaydr2 = true;
                                                    dr2.Read();
                                                    balanceLog += dr2[0];
                                                    dr2.Close();
                                                }
                                            }


                                            if (!okaydr2)
                                            {
                                                {
                                                    isThereAnError = true;
                                                }
                                            }
                                        }

                                    }

                                }

                            }
                        }

                    }
                    // This is reached only when every step above set no error. A single failed
                    // step rolls back all of them.
                    if (isThereAnError == false)
                    {
                        databaseTran.Commit();
                        con.Close();

                        if (Global.getInstance().isTrace)
                        {
                            Global.getInstance().Log(Session, userId, "PushTransaction", "DBConnection", "State", "Closed");
                            Global.getInstance().Log(Session, userId, "PushTransaction", "LOG BALANCE", balanceLog);
                        }

                        // For example, TranID 1042 yields "1042!#!success". Callers split on
                        // "!#!".
                        Result = TranID.ToString() + "!#!success";
                    }
                    else
                    {
                        databaseTran.Rollback();

                        // Rollbacks are logged whether or not tracing is on.
                        Global.getInstance().Log(Session, userId, "PushTransaction", "ROLLBACK", "Transaction RollBack", error + "/Wrong Number Of RowsAffected", "TranSimID", transaction.TranSimID.ToString());

                        Result = "error";
                    }
                }
                catch (Exception exp)
                {
                    // Rollback can itself throw, for example when the connection has already
                    // dropped. The nested catch still logs the original message and returns
                    // "error".
                    try
                    {
                        databaseTran.Rollback();
                        if (con != null)
                        {
                            con.Close();
                        }
                        Global.getInstance().Log(Session, userId, "PushTransaction", "ERROR", "Roll Back Transaction because of Exception Message", exp.Message, "TranSimID", transaction.TranSimID.ToString());

                        Result = "error";

                    }
                    catch (Exception)
                    {
                        Global.getInstance().Log(Session, userId, "PushTransaction", "ERROR", "Could not rollback transaction, Exception Message", exp.Message, "TranSimID", transaction.TranSimID.ToString());
                        if (con != null)
                        {
                            con.Close();
                        }
                        Result = "error";
                    }
                }

                // The END entry is written for both success and failure, with the same Result that
                // is returned.
                Global.getInstance().Log(Session, userId, "PushTransaction", "END", "Return Result", Result, "TranSimID", transaction.TranSimID.ToString());







                return Result;


            }
            catch (Exception exp)
            {
                // This is reached for failures outside the inner try, such as opening the
                // connection or starting the transaction. No transaction exists yet to roll back.
                Global.getInstance().Log(Session, userId, "PushTransaction", "ERROR", "Exception Message", exp.Message, "TranSimID", transaction.TranSimID.ToString());

                return "error";
            }
            finally
            {
                // The connection is closed here as well, so early returns and exceptions do not
                // leave it open.
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }


        /// <summary>
        /// Hands out the next TranID by incrementing SystemIDs.LastTransactionID in its own
        /// auto-committed statement. Returns 0 on any failure, and callers treat 0 as an error.
        /// </summary>
        public int GetTranIDonSimulation()
        {
            if (Global.getInstance().isTrace)
            {
                Global.getInstance().Log(Session, 0, "GetTranIDonSimulation", "START");
            }
            SqlConnection con = new SqlConnection(conString);
            try
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
                con.Open();

                if (con.State == ConnectionState.Open)
                {
                    // The increment and the read happen in one atomic UPDATE, so concurrent
                    // callers get distinct values. There is no WHERE clause: SystemIDs is expected
                    // to hold a single row, and only the first output row is read.
                    string query = "UPDATE SystemIDs SET LastTransactionID = LastTransactionID + 1 OUTPUT INSERTED.LastTransactionID";

                    SqlCommand cmd = new SqlCommand(query, con);

                    SqlDataReader dr = cmd.ExecuteReader();

                    if (dr != null)
                    {
                        if (dr.HasRows && dr.Read())
                        {
                            int LastTransactionID = Convert.ToInt32(dr["LastTransactionID"]);

                            // The value is already copied out, so closing the connection, which
                            // also invalidates the reader, is harmless here.
                            con.Close();

                            // A counter at zero or below is reported as 0, the same value used for
                            // failure.
                            if (LastTransactionID > 0)
                            {
                                if (Global.getInstance().isTrace)
                                {
                                    Global.getInstance().Log(Session, 0, "GetTranIDonSimulation", "END", "TranID", LastTransactionID.ToString());
                                }
                                return LastTransactionID;
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, 0, "GetTranIDonSimulation", "ERROR", "Exception Message", ex.Message);
                }
                // Exceptions are logged only while tracing and are otherwise silent. The caller
                // sees only the 0.
                return 0;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        /// <summary>
        /// Builds the card mini-statement for UserID as text. Returns "something went wrong" when
        /// the currency cache is empty or a row's currencies cannot be resolved, and "error" on an
        /// exception.
        /// </summary>
        public string GetTransactions(int UserID)
        {
            SqlCommand com = null;

            SqlConnection con = null;
            string error = "";
            string result = "no attribute";
            try
            {
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "GetTransactions", "Start", "UserID", UserID.ToString());
                }

                //grab currencies

                List<ISOCurrency> allCurrencies = (List<ISOCurrency>)Global.getInstance().GetDataFromCache("ISOCurrencies");

                // The ISO currency list comes from the cache. When it is missing or empty, the
                // database is never queried.
                if (allCurrencies != null && allCurrencies.Count > 0)
                {
                    com = new SqlCommand();
                    con = new SqlConnection(conString);


                    // The number of rows comes from sysconfig.MPNbrOfTrxCardMiniStatement. The
                    // user may be either sender or receiver, and only APPROVED rows count. In
                    // yyMMddHHmmssfff form, timestamptreated sorts chronologically as text, so the
                    // newest rows come first.
                    error = 

                        "Select top (select top 1 MPNbrOfTrxCardMiniStatement from sysconfig)  " +
                        "DrCurrency, DrAmount, CrAmount,CrCurrency, type,timestamptreated from Transactions where (senderID =@SenderID " +
                        "or ReceiverID=@ReceiverID) and type like 'C_%' and status=@Status  order by timestamptreated desc";
                    com.CommandText = error;
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("@SenderID", UserID);
                    com.Parameters.AddWithValue("@ReceiverID", UserID);
                    com.Parameters.AddWithValue("@Status", "APPROVED");
                    com.Connection = con;
                    if (con != null && con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log(Session, UserID, "GetTransactions", "DBConnection", "State", "Opened");
                        con.Open();
                    }
                    else
                    {
                        con.Open();
                    }



                    SqlDataReader dr = com.ExecuteReader();

                    string tempResult = "";
                    string dateTreated = "";
                    // In C# these literals are one backslash between cells and two backslashes
                    // after each row.
                    string cellSeparator = "\\";
                    string rowSeparator = "\\\\";
                    string crAmount = "";
                    string Type = "";
                    string transactionType = "";
                    string error2 = "";
                    bool Err = false;

                    string Currency = "";
                    int i = 0;
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // Only AlphaCode is upper-cased. The column value is compared as
                            // stored, so it must already be upper-case to match.
                            ISOCurrency crCurrency = allCurrencies.FirstOrDefault(c => c.AlphaCode.ToUpper().Equals(dr["CrCurrency"].ToString()));
                            ISOCurrency drCurrency = allCurrencies.FirstOrDefault(c => c.AlphaCode.ToUpper().Equals(dr["DrCurrency"].ToString()));


                            if (crCurrency != null && drCurrency != null && !string.IsNullOrEmpty(crCurrency.Description) && !string.IsNullOrEmpty(drCurrency.Description))
                            {

                                try
                                {
                                    // The statement's leading currency code is taken from the
                                    // debit currency of the first, newest row only.
                                    if(i == 0)
                                    {
                                        Currency = drCurrency.ISOCode;
                                    }

                                    // The first six characters are yyMMdd. A shorter value throws,
                                    // and the catch below marks the whole statement as failed.
                                    dateTreated = dr["timestamptreated"].ToString().Substring(0,6);

                                    transactionType = dr["type"].ToString();

                                    // Wallet-to-cash and wallet-to-merchant types are outgoing.
                                    // They show DrAmount at the debit currency's precision; all
                                    // other types show CrAmount at the credit currency's
                                    // precision.
                                    crAmount = (transactionType.Equals("C_WalletToCashAdvance") ||
                                                transactionType.Equals("C_WalletToCashATM") ||
                                                transactionType.Equals("C_WalletToMerchantOnline") ||
                                                transactionType.Equals("C_WalletToMerchantPOS")) ?
                                                Global.getInstance().FormatAmountToISO(decimal.Parse(dr["DrAmount"].ToString()), int.Parse(drCurrency.Precision), 12) :
                                                Global.getInstance().FormatAmountToISO(decimal.Parse(dr["CrAmount"].ToString()), int.Parse(crCurrency.Precision), 12);






                                    Type = (transactionType.Equals("C_WalletToCashAdvance") ||
                                                transactionType.Equals("C_WalletToCashATM") ||
                                                transactionType.Equals("C_WalletToMerchantOnline") ||
                                                transactionType.Equals("C_WalletToMerchantPOS")) ? "DEBIT" : "CREDIT";

                                    // This maps the type to the label shown on the statement. Any
                                    // other type shows "N/A".
                                    transactionType = (transactionType.Equals("C_WalletToCashAdvance") || transactionType.Equals("C_WalletToCashATM")) ? "Cash" : ((transactionType.Equals("C_WalletToMerchantOnline")) ? "Online" : ((transactionType.Equals("C_WalletToMerchantPOS")) ? "POS" : "N/A"));
                                    tempResult += dateTreated + cellSeparator + crAmount + cellSeparator + Type + cellSeparator + transactionType + rowSeparator;
                                }
                                catch (Exception s)
                                {
                                    // Once Err is set, later rows are still read, but the result
                                    // is replaced by "something went wrong" below.
                                    tempResult = "";
                                    Err = true;
                                    error2 = "Exception whle reading data : " + s.Message;
                                }
                            }
                            else
                            {
                                tempResult = "";
                                Err = true;
                                error2 = "Couldnt Find Trx Currencies";
                            }

                            i++;
                        }
                    }

                    con.Close();

                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log(Session, UserID, "GetTransactions", "DBConnection", "State", "Closed");
                    }
                    // With no matching rows, Currency and tempResult are both empty, and an empty
                    // string is returned rather than an error.
                    if (!Err)
                    {
                        result = Currency + tempResult;
                    }
                    else
                    {
                        result = "something went wrong";
                        if (Global.getInstance().isTrace)
                        {
                            Global.getInstance().Log(Session, UserID, "GetTransactions", "Error", "Error", error2);
                        }
                    }

                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log(Session, UserID, "GetTransactions", "End", "Result", result);
                    }
                    return result;
                }
                else
                {
                    if (Global.getInstance().isTrace)
                    {
                        Global.getInstance().Log(Session, UserID, "GetTransactions", "Error", "CouldntGetCurrencies");
                    }
                    result = "something went wrong";
                    return result;
                }




            }
            catch (Exception exp)
            {
                Global.getInstance().Log(Session, UserID, "GetTransactions", "Error", "Exception Message", exp.Message);
                return "error";
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Writes a REVERSED copy of the card transaction identified by TranSimID. It optionally
        /// records a Credit credit row, credits the user's WS_CrBalance with DrAmount and debits
        /// the merchant's WS_DrBalance with CrAmount, all in one transaction. Returns
        /// "&lt;TranID&gt;!#!success" or "error".
        /// </summary>
        public string ReverseTransaction(string TranSimID, decimal UserBalance, int UserID, decimal DrAmount, decimal CrAmount, int MerchantID, bool isSentTimestamp)
        {


            SqlCommand com = null;

            SqlConnection con = null;
            SqlTransaction databaseTran = null;
            bool isThereAnError = false;
            string error = "";
            string Result = "";
            string balanceLog = "";


            try
            {
                con = new SqlConnection(conString);
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "ReverseTransaction", "START", "TranSimID", TranSimID);
                }

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }


                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "ReverseTransaction", "DBConnection", "State", "Opened");
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                com = con.CreateCommand();
                databaseTran = con.BeginTransaction("ReverseTransaction");
                com.Connection = con;
                com.Transaction = databaseTran;

                try
                {
                    // As in PushTransaction, the ID is taken outside databaseTran and stays
                    // consumed even if this reversal rolls back.
                    int TranID = GetTranIDonSimulation();

                    if (TranID == 0)
                    {
                        isThereAnError = true;
                    }
                    // The insert copies most columns from the original row through subqueries on
                    // TranSimID. The escape clause makes '_' literal, so only types starting with
                    // "C_" match. If more than one row matches, SQL Server raises an error and the
                    // whole reversal rolls back. If none match, the copied columns become NULL.
                    // Comments are always NULL and isReconciled is 0.
                    if (isThereAnError == false)
                    {
                        //command insert into transaction table
                        com.CommandText = "Declare @Result table(Result int) \r\n" +
"Declare @TranSimID bigInt = @TranSimIDParam\r\n" +
"INSERT INTO TRANSACTIONS ([TranID],[TranSimID],[Type],[Status],[SenderID],[ReceiverID],[MerchantUserID],[SenderName],[ReceiverName],[SenderAccount],[ReceiverAccount],[SenderPhone],[ReceiverPhone],\r\n" +
"                                [SenderLocation],[ReceiverLocation],[SenderBankID],[ReceiverBankID],[Amount],[Tips],[Currency],[DrAmount],[CrAmount],[DrCurrency],[CrCurrency],[Rate],[CrossRate],[DrCharge],[CrCharge],\r\n" +
"                                [AuthenticationCode] ,[ChannelID],[TimeStampCreated],[TimeStampTreated],[ReferenceNo],[ErrCode],[ErrDesc],[ReasonForTransfer],[Comments],[isReconciled])            \r\n" +
"OUTPUT INSERTED.ID  into @Result VALUES(\r\n" +
"@TranID ,\r\n" +
"@TranSimID,\r\n" +
"(select Type from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"@Status,\r\n" +
"(select SenderID from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select ReceiverID from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select MerchantUserID from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'), \r\n" +
"(select SenderName from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select ReceiverName from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select SenderAccount from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select ReceiverAccount from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select SenderPhone from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select ReceiverPhone from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [SenderLocation] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [ReceiverLocation] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [SenderBankID] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [ReceiverBankID] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [Amount] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [Tips] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [Currency] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"@DrAmount,\r\n" +
"@CrAmount,\r\n" +
"(select [DrCurrency] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [CrCurrency] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [Rate] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [CrossRate] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [DrCharge] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [CrCharge] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [AuthenticationCode] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"@ChannelID,\r\n" +
"@TimeStampCreated,\r\n" +
"@Timestampcreated,\r\n" +
"(select ReferenceNo from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [ErrCode] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"(select [ErrDesc] from Transactions where TranSimID=@TranSimID and type like 'C\\_%' escape '\\'),\r\n" +
"@ReasonForTransfer,\r\n" +
"null,\r\n" +
"0)\r\n" +
"select top 1 result from @Result order by 1 desc";


                        com.Parameters.Clear();
                        com.Parameters.AddWithValue("@TranID", TranID);
                        // The string is converted once to the bigint @TranSimID inside the batch.
                        // A non-numeric value fails that conversion and rolls the reversal back.
                        com.Parameters.AddWithValue("@TranSimIDParam", TranSimID);
                        com.Parameters.AddWithValue("@Status", "REVERSED");
                        com.Parameters.AddWithValue("@DrAmount", DrAmount);
                        com.Parameters.AddWithValue("@CrAmount", CrAmount);
                        com.Parameters.AddWithValue("@ChannelID", 7);

                        // "Provider" is stored when isSentTimestamp is true, and "Time Out"
                        // otherwise.
                        if(isSentTimestamp)
                        {
                            com.Parameters.AddWithValue("@ReasonForTransfer", "Provider");
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@ReasonForTransfer", "Time Out");
                        }


                        string TimeStampCreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        string TimeStampTreated = DateTime.Now.ToString("yyMMddHHmmssfff");
                        com.Parameters.AddWithValue("@TimeStampCreated", TimeStampCreated);
                        com.Parameters.AddWithValue("@TimeStampTreated", TimeStampTreated);





                        /*                                                                  insertion in database                     */
                        object o = com.ExecuteScalar();

                        int res = o == DBNull.Value ? 0 : Convert.ToInt32(o);

                        if (res <= 0)
                        {
                            isThereAnError = true;
                        }


                        if (isThereAnError == false)
                        {
                            int res1 = 1;
                            // This is the same overdraft split as in PushTransaction. With
                            // UserBalance -70 and DrAmount 100, innerAmount = 70 and
                            // existingCredit = 30. With UserBalance -150, innerAmount = 100 and
                            // existingCredit = 0.
                            if (UserBalance < 0)
                            {
                                var drCredit = DrAmount;
                                decimal innerAmount = 0;
                                if ((UserBalance + DrAmount)<=0)
                                {
                                    innerAmount = DrAmount;
                                }
                                else
                                {
                                    innerAmount = Math.Abs(UserBalance);
                                }
                                decimal existingCredit = drCredit - innerAmount;



                                com.CommandText = "Insert into User_Credit_Transaction (Trx_ID, Type, ValueOfCredit, AvailableAmount, DateCreated)\r\n" +
                                                                "                                                                values (@Trx_ID, @Type, @ValueOfCredit, @AvailableAmount, @DateCreated)";
                                com.Parameters.Clear();
                                // Trx_ID links to the identity ID of the REVERSED row just
                                // inserted.
                                com.Parameters.AddWithValue("@Trx_ID", res);
                                com.Parameters.AddWithValue("@Type", "Credit");
                                com.Parameters.AddWithValue("@ValueOfCredit", innerAmount);
                                com.Parameters.AddWithValue("@AvailableAmount", existingCredit);
                                com.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                res1 = com.ExecuteNonQuery();


                            }
                            if (res1 != 1)
                            {
                                isThereAnError = true;
                            }

                            if (isThereAnError == false)
                            {
                                //command update User balance status
                                com.CommandText = "update User_Balance set   WS_CrBalance = coalesce (WS_CrBalance,0) + @DrAmount, DateChanged=@DateChanged output inserted.WS_CrBalance where UserID=@SenderID";

                                com.Parameters.Clear();
                                com.Parameters.AddWithValue("@DrAmount", DrAmount);
                                com.Parameters.AddWithValue("@SenderID", UserID);
                                com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                // The OUTPUT clause returns a row only if UserID has a
                                // User_Balance row. Without one, the reversal rolls back.
                                SqlDataReader dr = com.ExecuteReader();


                                if (!dr.HasRows)
                                {
                                    isThereAnError = true;
                                    dr.Close();

                                }
                                else
                                {
                                    dr.Read();
                                    balanceLog += "/User " + UserID + ", CreditCr: " + CrAmount + ", WS_CrBalance:" + dr[0];
                                    dr.Close();
                                }

                                //Debit MarchantACC
                                if (isThereAnError == false)
                                {
                                    // The merchant is debited with CrAmount, while the user was
                                    // credited with DrAmount. The two amounts can differ, for
                                    // example across currencies.
                                    com.CommandText = "update Merchant_Balance set   WS_DrBalance= coalesce (WS_DrBalance,0) + @CrAmount, DateChanged=@DateChanged output inserted.WS_DrBalance where MerchantID=@MerchantID";

                                    com.Parameters.Clear();


                                    com.Parameters.AddWithValue("@MerchantID", MerchantID);
                                    com.Parameters.AddWithValue("@CrAmount", CrAmount);
                                    com.Parameters.AddWithValue("@DateChanged", DateTime.Now.ToString("yyMMddHHmmssfff"));
                                    SqlDataReader dr2 = com.ExecuteReader();
                                    if (!dr2.HasRows)
                                    {
                                        isThereAnError = true;
                                        dr2.Close();

                                    }
                                    else
                                    {
                                        dr2.Read();
                                        balanceLog += "/Merchant " + MerchantID + ", CreditDr: " + CrAmount + ", WS_DrBalance:" + dr2[0];
                                        dr2.Close();
                                    }
                                }

                            }

                        }

                    }

                    if (isThereAnError == false)
                    {
                        databaseTran.Commit();
                        con.Close();

                        if (Global.getInstance().isTrace)
                        {
                            Global.getInstance().Log(Session, UserID, "ReverseTransaction", "DBConnection", "State", "Closed");
                            Global.getInstance().Log(Session, UserID, "ReverseTransaction", "LOG BALANCE", balanceLog);
                        }


                        // For example, TranID 1042 yields "1042!#!success".
                        Result = TranID.ToString() + "!#!success";
                    }
                    else
                    {
                        databaseTran.Rollback();

                        Global.getInstance().Log(Session, UserID, "ReverseTransaction", "ROLLBACK", "Transaction RollBack", error + "/Wrong Number Of RowsAffected", "TranSimID", TranSimID.ToString());


                        Result = "error";
                    }


                }
                catch (Exception ex)
                {
                    try
                    {
                        databaseTran.Rollback();
                        if (con != null)
                        {
                            con.Close();
                        }
                        Global.getInstance().Log(Session, UserID, "ReverseTransaction", "ERROR", "Roll Back Transaction because of Exception Message", ex.Message, "TranSimID", TranSimID.ToString());

                        Result = "error";

                    }
                    catch (Exception)
                    {
                        Global.getInstance().Log(Session, UserID, "ReverseTransaction", "ERROR", "Could not rollback transaction, Exception Message", ex.Message, "TranSimID", TranSimID.ToString());
                        if (con != null)
                        {
                            con.Close();
                        }

                        Result = "error";
                    }
                }
                Global.getInstance().Log(Session, UserID, "ReverseTransaction", "END", "Return Result", Result, "TranSimID", TranSimID.ToString());

                return Result;


            }
            catch (Exception ex)
            {
                Global.getInstance().Log(Session, UserID, "ReverseTransaction", "ERROR", "Exception Message", ex.Message, "TranSimID", TranSimID.ToString());

                return "error";
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Looks up a card-debit transaction of UserID that has not been reversed. Returns its
        /// fields joined by ';', "No records found" or "error".
        /// </summary>
        public string GetUniqueTransaction(string TransmissionDateAndTime,string RetrievalReferenceNo, int UserID)
        {
            SqlCommand com = null;
            SqlConnection con = null;

            string query = "";
            string result = "no attribute";

            try
            {
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "GetUniqueTransaction", "Start", "UserID", UserID.ToString());
                }


                com = new SqlCommand();
                con = new SqlConnection(conString);



                // TransmissionDateAndTime is matched against the authenticationcode column. A
                // TranSimID that already has any REVERSED row is excluded, so a transaction is
                // found only until it is reversed.
                query = "Select TransimID, dramount, cramount ,type ,drCurrency,CrCurrency, receiverID, amount, currency, TimeStampCreated from transactions t where authenticationcode=@authenticationcode and ReferenceNo=@ReferenceNo and SenderID =@SenderID and type in ('C_WalletToCashAdvance','C_WalletToCashATM','C_WalletToMerchantOnline','C_WalletToMerchantPOS') and transimid not in ( select transimid from transactions where status='REVERSED' and transimid = t.transimid  )";
                com.CommandText = query;

                com.Parameters.Clear();
                com.Parameters.AddWithValue("@SenderID", UserID);
                com.Parameters.AddWithValue("@ReferenceNo", RetrievalReferenceNo);
                com.Parameters.AddWithValue("@authenticationcode", TransmissionDateAndTime);
                com.Connection = con;
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "GetUniqueTransaction", "DBConnection", "State", "Opened");
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                SqlDataReader dr = com.ExecuteReader();

                if (dr.HasRows)
                {
                    dr.Read();
                    // The ten fields are joined in select order. If several rows match, only the
                    // first one read is returned.
                    result = dr[0].ToString() + ";" + dr[1].ToString() + ";" + dr[2].ToString() + ";" + dr[3].ToString() + ";" + dr[4].ToString() + ";" + dr[5].ToString() + ";" + dr[6].ToString() + ";" + dr[7].ToString() + ";" + dr[8].ToString() + ";" + dr[9].ToString();
                }
                else
                {
                    result = "No records found";
                }
                

               

                con.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "GetUniqueTransaction", "DBConnection", "State", "Closed");
                }

                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log(Session, UserID, "GetUniqueTransaction", "End", "Result", result);
                }

                return result;
            }
            catch (Exception exp)
            {
                Global.getInstance().Log(Session, UserID, "GetUniqueTransaction", "Error", "Exception Message", exp.Message);
                return "error";
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Loads the Transactions row with the given TranID. Returns null when there is no row or
        /// on any exception. Logs under the fixed tag "Fees" instead of Session.
        /// </summary>
        public Transaction getDbTransaction(int tranId)
        {
            Transaction transaction = null;
            SqlCommand com = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Global.getInstance().Log("Fees", 0, "getDbTransaction", "START", "tranID: "+ tranId);

                con = new SqlConnection(conString);
                com = new SqlCommand();

                transaction = new Transaction();

                 
                string query = "select * from transactions where tranid = @tranId";

                com.CommandText = query;
                com.Connection = con;
                com.Parameters.Clear();

                com.Parameters.AddWithValue("@tranId", tranId);


                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "getReconciliationConfig", "DBConnection", "Opened");
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                com.CommandText = query;

                dr = com.ExecuteReader();

                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // A new object is built for each row, so if several rows share the TranID,
                        // the last one read is returned.
                        transaction = new Transaction();


                        transaction.ID = (dr["ID"] == System.DBNull.Value) ? 0 : Int32.Parse(dr["ID"].ToString());
                        transaction.TranID = (dr["TranID"] == System.DBNull.Value) ? 0 : Int32.Parse(dr["TranID"].ToString());
                        transaction.TranSimID = (dr["TranSimID"] == System.DBNull.Value) ? 0 : Int64.Parse(dr["TranSimID"].ToString());
                        transaction.Type = (dr["Type"] == System.DBNull.Value) ? "" : dr["Type"].ToString();
                        transaction.Status = (dr["Status"] == System.DBNull.Value) ? "" : dr["Status"].ToString();

                        transaction.SenderID = (dr["SenderID"] == System.DBNull.Value) ? 0 : Int32.Parse(dr["SenderID"].ToString());
                        transaction.ReceiverID = (dr["ReceiverID"] == System.DBNull.Value) ? 0 : Int64.Parse(dr["ReceiverID"].ToString());
                        transaction.MerchantUserID = (dr["MerchantUserID"] == System.DBNull.Value) ? 0 : Int64.Parse(dr["MerchantUserID"].ToString());
                        transaction.SenderName = (dr["SenderName"] == System.DBNull.Value) ? "" : dr["SenderName"].ToString();
                        transaction.ReceiverName = (dr["ReceiverName"] == System.DBNull.Value) ? "" : dr["ReceiverName"].ToString();
                        transaction.SenderAccount = (dr["SenderAccount"] == System.DBNull.Value) ? "" : dr["SenderAccount"].ToString();
                        transaction.ReceiverAccount = (dr["ReceiverAccount"] == System.DBNull.Value) ? "" : dr["ReceiverAccount"].ToString();
                        transaction.SenderPhone = (dr["SenderPhone"] == System.DBNull.Value) ? "" : dr["SenderPhone"].ToString();
                        transaction.ReceiverPhone = (dr["ReceiverPhone"] == System.DBNull.Value) ? "" : dr["ReceiverPhone"].ToString();
                        transaction.SenderLocation = (dr["SenderLocation"] == System.DBNull.Value) ? "" : dr["SenderLocation"].ToString();
                        transaction.ReceiverLocation = (dr["ReceiverLocation"] == System.DBNull.Value) ? "" : dr["ReceiverLocation"].ToString();
                        transaction.SenderBankID = (dr["SenderBankID"] == System.DBNull.Value) ? "" : dr["SenderBankID"].ToString();
                        transaction.ReceiverBankID = (dr["ReceiverBankID"] == System.DBNull.Value) ? "" : dr["ReceiverBankID"].ToString();
                        transaction.Amount = (dr["Amount"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["Amount"].ToString());
                        transaction.Tips = (dr["Tips"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["Tips"].ToString());
                        transaction.Currency = (dr["Currency"] == System.DBNull.Value) ? "" : dr["Currency"].ToString();
                        transaction.DrCurrency = (dr["DrCurrency"] == System.DBNull.Value) ? "" : dr["DrCurrency"].ToString();
                        transaction.CrCurrency = (dr["CrCurrency"] == System.DBNull.Value) ? "" : dr["CrCurrency"].ToString();
                        transaction.DrAmount = (dr["DrAmount"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["DrAmount"].ToString());
                        transaction.CrAmount = (dr["CrAmount"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["CrAmount"].ToString());
                        transaction.Rate = (dr["Rate"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["Rate"].ToString());
                        transaction.CrossRate = (dr["CrossRate"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["CrossRate"].ToString());
                        transaction.DrCharge = (dr["DrCharge"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["DrCharge"].ToString());
                        transaction.CrCharge = (dr["CrCharge"] == System.DBNull.Value) ? 0 : Decimal.Parse(dr["CrCharge"].ToString());
                        transaction.AuthenticationCode = (dr["AuthenticationCode"] == System.DBNull.Value) ? "" : dr["AuthenticationCode"].ToString();
                        transaction.ChannelID = (dr["ChannelID"] == System.DBNull.Value) ? 0 : int.Parse(dr["ChannelID"].ToString());
                        // Timestamps must be exactly in yyMMddHHmmssfff form. NULL or empty
                        // becomes DateTime.MinValue, and any other shape throws, which makes the
                        // method return null.
                        transaction.TimeStampCreated = (dr["TimeStampCreated"] == System.DBNull.Value) ? System.DateTime.MinValue : ((dr["TimeStampCreated"].ToString().Equals("")) ? System.DateTime.MinValue : DateTime.ParseExact(dr["TimeStampCreated"].ToString(), "yyMMddHHmmssfff", null));
                        transaction.TimeStampTreated = (dr["TimeStampTreated"] == System.DBNull.Value) ? System.DateTime.MinValue : ((dr["TimeStampTreated"].ToString().Equals("")) ? System.DateTime.MinValue : DateTime.ParseExact(dr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null));
                        transaction.ReferenceNo = (dr["ReferenceNo"] == System.DBNull.Value) ? "" : dr["ReferenceNo"].ToString();
                        transaction.ErrCode = (dr["ErrCode"] == System.DBNull.Value) ? 0 : int.Parse(dr["ErrCode"].ToString());
                        transaction.ErrDesc = (dr["ErrDesc"] == System.DBNull.Value) ? "" : dr["ErrDesc"].ToString();
                        transaction.Comments = (dr["Comments"] == System.DBNull.Value) ? "" : dr["Comments"].ToString();
                        transaction.isReconciled = (dr["isReconciled"] == System.DBNull.Value) ? 0 : int.Parse(dr["isReconciled"].ToString());
                        transaction.ReasonForTransfer = (dr["ReasonForTransfer"] == System.DBNull.Value) ? "" : dr["ReasonForTransfer"].ToString();
					
                    }
                }
                else
                {
                    // Returning here skips the explicit Close. The finally block closes the
                    // connection.
                    return null;
                }

                con.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees",0, "getDbTransaction", "DBConnection", "Closed");
                }



                Global.getInstance().Log("Fees", 0, "getDbTransaction", "END","Returned transaction : " + Global.getInstance().serializeToJSON(transaction));

                return transaction;

            }
            catch (Exception exp)
            {
                Global.getInstance().Log("Fees", 0, "getDbTransaction", "ERROR", "Exception message : "+ exp.Message);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }




    }
}
