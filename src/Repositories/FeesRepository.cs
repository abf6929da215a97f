/*
 * Computes, records and reverses the fees attached to transactions stored in SQL Server. GetFee
 * and PushFee price fees from rows of the GetTrxFees stored procedure, whose first row may hold a
 * negative sentinel instead of a rate; PushFee can instead use the Transaction_ChargingOption row.
 * Fee rows are written through TransactionRepository.PushTransaction, mostly after reading the
 * payer's two-part balance string from UserRepository. ReverseFee pushes REVERSED copies of
 * approved fee rows, PushSpecificFee charges card and settlement fees, and InsertReversedFee
 * applies one reversal inside a single SQL transaction. Settings come from Global.getInstance(),
 * and responses carry GlobalCode 0 or 1 plus a FlagCode naming the exit branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using velvoVel.Common;
using velvoVel.Models;

namespace velvoVel.Repositories
{
    /// <summary>
    /// Keeps no state of its own besides the two repositories. Every database method here creates,
    /// opens and closes its own SqlConnection from Global.getInstance().conString, so no database
    /// work in this class spans two methods.
    /// </summary>
    public class FeesRepository
    {
        //--------------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------------
        public FeesRepository()
        {
            // Each instance builds its own TransactionRepository and UserRepository. Both
            // properties are public and settable, so other instances can be assigned before
            // calling PushFee, ReverseFee or PushSpecificFee, which push every fee row through
            // transactionRepo and read every payer balance through userRepo.
            transactionRepo = new TransactionRepository();
            userRepo = new UserRepository();
        }

        //--------------------------------------------------------------------
        // Properties
        //--------------------------------------------------------------------
        public TransactionRepository transactionRepo { get; set; }
        public UserRepository userRepo { get; set; }

        /// <summary>
        /// Members take the default values 0 to 6 in declaration order, so REVERSED is 6. That
        /// integer is written to isReconciled on the fee rows built by PushFee and ReverseFee and
        /// on the row inserted by InsertReversedFee, which also stores the member name "REVERSED"
        /// as Status. Reordering or inserting members changes what those rows store.
        /// </summary>
        public enum transactionStatus
        {
            PENDING,
            SIMULATING,
            TIMEDOUT,
            APPROVED,
            REJECTED,
            CANCELLED,
            REVERSED
        }

        public enum transactionTypes
        {
            InvitationToWallet,
            WalletToPhonePull,
            WalletToCash,
            WalletToExternal,
            WalletToWallet,
            WalletToWalletPull,
            AccountToWallet,
            WalletToPhone,
            GLToWallet,
            IXRIRIOToGUL,
            GULToWallet,
            IXRIRIOToGL,
            GLToIXRIRIO,
            WalletToMerchantPush,
            WalletToMerchantPull,
            WalletToMerchantOnline,
            WalletToMerchantOnlineSDK,
            WalletToMerchantExternal,
            MerchantToIXRIRIO,
            WalletToPhiloshopic,
            GLToPhiloshopic,
            InvitationToGL,
            GULToAccount,
            GLToMerchant,
            Fee,
            MerchantCommission,
            MerchantFee
        };

        //--------------------------------------------------------------------
        // Get Fee
        //--------------------------------------------------------------------
        public Common.FeesResponse<List<Fee>> GetFee(int tranId, string type = null, int receiverID = 0, decimal Amount = 0, decimal DrAmount = 0, decimal CrAmount = 0)
        {
            // Answers a fee query without writing anything: all arguments go to GetTrxFees and the
            // result is turned into a FeesResponse. Exits are 68 when no rows come back or the
            // lookup failed, 7, 69 or 133 for the sentinels -1, -2 and -3 in the first row, 8 with
            // the rows in Data otherwise, and 67 when an exception is caught here.
            Common.FeesResponse<List<Fee>> response = null;

            List<Fee> feesList = null;
            try
            {
                Global.getInstance().Log("Fees Engine", 0, "GetFee", "START", "tranId" + tranId);

                response = new Common.FeesResponse<List<Fee>>();

                // With tranId above 0 the procedure is called with the transaction id alone, and
                // type, receiverID and the three amounts are not sent; they only matter for a
                // quote where tranId is 0 or negative.
                feesList = GetTrxFees(tranId, type, receiverID, Amount, DrAmount, CrAmount);
                // GetTrxFees returns null both for an empty result set and for a database
                // exception, so the two cannot be told apart here; either case ends with
                // GlobalCode 1 and FlagCode 68.
                if (feesList == null || feesList.Count == 0)
                {
                    response.GlobalCode = 1;
                    response.FlagCode = 68;
                    response.Message = "An error has occurred";
                }
                else
                {
                    // Only the first row is checked for a sentinel: a PercentageFee of -1, -2 or
                    // -3 there replaces the whole list, while the same value in a later row is
                    // returned as an ordinary rate. Example: rows [(-1, 0)] give success flag 7
                    // and leave Data unset.
                    if (feesList.ElementAt(0).PercentageFee == -1)
                    {
                        response.GlobalCode = 0;
                        response.FlagCode = 7;
                        response.Message = "success";
                    }
                    else if (feesList.ElementAt(0).PercentageFee == -2)
                    {
                        response.GlobalCode = 1;
                        response.FlagCode = 69;
                        response.Message = "An error has occurred";
                    }
                    else if (feesList.ElementAt(0).PercentageFee == -3)
                    {
                        response.GlobalCode = 1;
                        response.FlagCode = 133;
                        response.Message = "An error has occurred";
                    }
                    else
                    {
                        // Normal case: every row, with its percentage, flat fee and operation
                        // type, is handed back unchanged in Data, and nothing has been charged
                        // yet.
                        response.GlobalCode = 0;
                        response.FlagCode = 8;
                        response.Message = "success";
                        response.Data = feesList;
                    }
                }
                // The END log line serializes the whole response, so on success the full fee list
                // appears in the log.
                Global.getInstance().Log("Fees Engine", 0, "GetFee", "END", "response :" + Global.getInstance().serializeToJSON(response));
                return response;
            }
            catch (Exception ex)
            {
                // The catch only sets codes on the response created at the start of the try and
                // returns it, so an exception raised after that point comes back as GlobalCode 1
                // with FlagCode 67 instead of propagating.
                response.GlobalCode = 1;
                response.FlagCode = 67;
                response.Message = "An error has occurred";
                Global.getInstance().Log("Fees Engine", 0, "GetFee", "ERROR", "Exception message : " + ex.Message + ", Returned: " + Global.getInstance().serializeToJSON(response));
                return response;
            }
        }

        //--------------------------------------------------------------------
        // Push Fee 
        // --> into transactions and update balance
        //--------------------------------------------------------------------
        public Common.FeesResponse<Object> PushFee(PushFeeObj pushFeeObj)
        {
            // PushFee charges the fees of an existing transaction and records each as its own
            // APPROVED fee row. With doGetFee true the fees come from the GetTrxFees rows, priced
            // row by row according to the operation type; otherwise they come from the
            // transaction's charging option, priced once for the sender on DrAmount and once for
            // the receiver on CrAmount. MrcntCommission holds the commission fetched for MERCHANT
            // rows and is fetched again for each such row.
            decimal MrcntCommission = 0m;
            Common.FeesResponse<Object> response = null;
            response = new Common.FeesResponse<object>();

            Transaction dbTrx = null;
            try
            {
                Global.getInstance().Log("Fees Engine", 0, "PushFee", "START", Global.getInstance().serializeToJSON(pushFeeObj));
                // Loads the parent transaction; every amount, party and TranSimID on the fee rows
                // is copied from it. A null result ends the call with FlagCode 76 before any fee
                // is priced.
                dbTrx = transactionRepo.getDbTransaction(pushFeeObj.tranID);
                if (dbTrx != null)
                {
                    // doGetFee goes through Convert.ToBoolean, so a value it cannot convert
                    // throws, and the outer catch reports that as FlagCode 74.
                    if (Convert.ToBoolean(pushFeeObj.doGetFee))
                    {
                        // Only the transaction id is passed, so the stored procedure receives just
                        // @tranId and prices from the stored transaction rather than from amounts
                        // supplied here.
                        List<Fee> feesList = GetTrxFees(pushFeeObj.tranID);
                        // As in GetFee, null stands for both no rows and a failed lookup; here it
                        // ends with FlagCode 77 and nothing is pushed.
                        if (feesList == null || feesList.Count == 0)
                        {
                            response.GlobalCode = 1;
                            response.FlagCode = 77;
                            response.Message = "An error has occurred";
                        }
                        else
                        {
                            // Sentinel check on the first row only: -1 returns success flag 9
                            // without pushing anything, and -2 returns flag 78. No other value is
                            // treated specially here, so a first row holding -3 goes into the loop
                            // like any rate.
                            if (feesList.ElementAt(0).PercentageFee == -1)
                            {
                                response.GlobalCode = 0;
                                response.FlagCode = 9;
                                response.Message = "success";
                            }
                            else if (feesList.ElementAt(0).PercentageFee == -2)
                            {
                                response.GlobalCode = 1;
                                response.FlagCode = 78;
                                response.Message = "An error has occurred";
                            }
                            else
                            {
                                // failedResponse keeps the first failing row's response so that a
                                // later successful row cannot hide it; after the loop the first
                                // failure wins, otherwise the last row's response is returned.
                                Common.FeesResponse<Object> failedResponse = null;
                                for (int i = 0; i < feesList.Count; i++)
                                {
                                    // The check runs at the top of each iteration, on the response
                                    // left by the previous row. Example with rows failing,
                                    // succeeding, succeeding: row 1's error is parked at the start
                                    // of row 2, rows 2 and 3 write into a fresh response, and the
                                    // parked error is returned. If only the last row fails, its
                                    // error is still in response and is returned as it is.
                                    if (response.GlobalCode == 1 && failedResponse == null)
                                    {
                                        failedResponse = response;
                                        response = new Common.FeesResponse<object>();
                                    }
                                    // SENDER rows charge the party in the parent's sender fields.
                                    // GetTrxFees always sets Operation, so the null checks only
                                    // matter for lists built elsewhere.
                                    if (feesList.ElementAt(i).Operation != null && feesList.ElementAt(i).Operation.OperationType == "SENDER")
                                    {
                                        // Sender fees are pushed in this path only when the
                                        // parent's Type contains "C_"; any other type ends this
                                        // row with FlagCode 82 and a log line, without a fee row.
                                        if (dbTrx.Type.Contains("C_"))
                                        {
                                            decimal feePercentage = feesList.ElementAt(i).PercentageFee;
                                            decimal flatFee = feesList.ElementAt(i).FlatFee;
                                            // The fee is DrAmount × PercentageFee / 100 + FlatFee,
                                            // rounded to two places with Math.Round's default
                                            // to-even rule. Example: DrAmount 200, rate 1.5, flat
                                            // 0.25 gives 3 + 0.25 = 3.25; a raw 3.125 would round
                                            // to 3.12.
                                            decimal fee = Math.Round((dbTrx.DrAmount * feePercentage / 100) + flatFee, 2);
                                            if (fee > 0)
                                            {
                                                // The fee row runs from the parent's sender to the
                                                // fees account from Global, in EUR, with Amount,
                                                // DrAmount and CrAmount all equal to the fee. It
                                                // keeps the parent's TranSimID, which is how
                                                // GetAllFeesTransactions finds it again for
                                                // reversal, and gets a new ReferenceNo made of a
                                                // yyMMddHHmmssfff timestamp plus
                                                // GenRandomSerialNum(3). isReconciled is set to 6,
                                                // the value of transactionStatus.REVERSED.
                                                Transaction newTran = new Transaction
                                                {
                                                    Amount = fee,
                                                    CrAmount = fee,
                                                    AuthenticationCode = null,
                                                    ChannelID = 7,
                                                    Comments = null,
                                                    CrCharge = 0,
                                                    CrCurrency = "EUR",
                                                    CrossRate = 0,
                                                    Currency = "EUR", 
                                                    DrAmount = fee,
                                                    DrCharge = 0,
                                                    DrCurrency = "EUR",
                                                    ErrCode = 0,
                                                    ErrDesc = null,
                                                    isReconciled = (int)transactionStatus.REVERSED,
                                                    MerchantUserID = 0,
                                                    Rate = 0,
                                                    ReasonForTransfer = null,
                                                    ReceiverAccount = Global.getInstance().FeesAccount.AccountNo,
                                                    ReceiverBankID = null,
                                                    ReceiverID = 0,
                                                    ReceiverLocation = null,
                                                    ReceiverName = Global.getInstance().FeesAccount.Description,
                                                    ReceiverPhone = null,
                                                    ReferenceNo = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3),
                                                    SenderAccount = dbTrx.SenderAccount,
                                                    SenderBankID = null,
                                                    SenderID = dbTrx.SenderID,
                                                    SenderLocation = null,
                                                    SenderName = dbTrx.SenderName,
                                                    SenderPhone = dbTrx.SenderPhone,
                                                    Status = "APPROVED",
                                                    Tips = 0,
                                                    TranSimID = dbTrx.TranSimID,
                                                    Type = "Fee"
                                                };

                                                // The balance string must contain "!#!"; splitting
                                                // on it yields at least two parts, the first is
                                                // passed to PushTransaction as the payer's amount
                                                // and the second only has to parse. Example:
                                                // "120.50!#!30" gives 120.50 and 30. An empty,
                                                // separator-less or unparsable string ends this row
                                                // with FlagCode 150 and a log entry.
                                                string tempRes = userRepo.getUserBalance(newTran.SenderID);
                                                if (!string.IsNullOrEmpty(tempRes) && tempRes.Contains("!#!"))
                                                {
                                                    string[] arrBalance = tempRes.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                                    decimal userAmount;
                                                    bool boolUAmount = decimal.TryParse(arrBalance[0], out userAmount);
                                                    decimal userWSCr;
                                                    bool boolWSCr = decimal.TryParse(arrBalance[1], out userWSCr);
                                                    if (boolUAmount && boolWSCr)
                                                    {
                                                        // Pushed with type "FEE" and the first balance part;
                                                        // the reply counts as success when, lower-cased and
                                                        // trimmed, it contains "success", giving flag 12,
                                                        // and any other reply gives 80.
                                                        string resPT = transactionRepo.PushTransaction("FEE", newTran, userAmount, null, null);
                                                        if (!string.IsNullOrEmpty(resPT) && resPT.ToLower().Trim().Contains("success"))
                                                        {
                                                            response.GlobalCode = 0;
                                                            response.FlagCode = 12;
                                                            response.Message = "success";
                                                        }
                                                        else
                                                        {
                                                            response.GlobalCode = 1;
                                                            response.FlagCode = 80;
                                                            response.Message = "An error has occurred";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + newTran.SenderID);
                                                        response.GlobalCode = 1;
                                                        response.FlagCode = 150;
                                                        response.Message = "An error has occurred";
                                                    }
                                                }
                                                else
                                                {
                                                    Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + newTran.SenderID);
                                                    response.GlobalCode = 1;
                                                    response.FlagCode = 150;
                                                    response.Message = "An error has occurred";
                                                }
                                            }
                                            else
                                            {
                                                // Reached for a zero or negative fee: zero is
                                                // reported as success and negative as an error, both
                                                // under FlagCode 81, so the flag alone does not tell
                                                // them apart; the log line says "Fee is null" in
                                                // either case.
                                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + fee);
                                                response.GlobalCode = fee == 0 ? 0 : 1;
                                                response.FlagCode = 81;
                                                response.Message = fee == 0 ? "success" : "An error has occurred";
                                            }
                                        }
                                        else
                                        {
                                            Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- should be pushed from Online because type is:  " + dbTrx.Type);
                                            response.GlobalCode = 1;
                                            response.FlagCode = 82;
                                            response.Message = "An error has occurred";
                                        }
                                    }
                                    else if (feesList.ElementAt(i).Operation != null && feesList.ElementAt(i).Operation.OperationType == "MERCHANT")
                                    {
                                        // MERCHANT rows charge the parent's receiver. The
                                        // commission comes from Global for the whole parent
                                        // transaction; a negative value is taken as failure and
                                        // ends this row with FlagCode 75 without pricing a fee.
                                        MrcntCommission = Global.getInstance().GetSpecificMerchantCommission(dbTrx);
                                        if (MrcntCommission >= 0)
                                        {
                                            decimal feePercentage = feesList.ElementAt(i).PercentageFee;
                                            decimal flatFee = feesList.ElementAt(i).FlatFee;
                                            // The merchant fee base is CrAmount minus Tips minus
                                            // the commission. Example: CrAmount 100, Tips 5,
                                            // commission 2, rate 2, flat 0.10 gives 93 × 2 / 100 +
                                            // 0.10 = 1.96, rounded to even at two places.
                                            decimal fee = Math.Round(((dbTrx.CrAmount - dbTrx.Tips - MrcntCommission) * feePercentage / 100) + flatFee, 2);
                                            if (fee > 0)
                                            {
                                                // Same shape as the sender fee row, but the parent's
                                                // receiver fills the sender fields and Type is
                                                // "FeeMerchant". ReceiverID goes through int.Parse
                                                // of its text, so a value outside the int range
                                                // throws and the outer catch answers FlagCode 74.
                                                Transaction newTran = new Transaction
                                                {
                                                    Amount = fee,
                                                    CrAmount = fee,
                                                    AuthenticationCode = null,
                                                    ChannelID = 7,
                                                    Comments = null,
                                                    CrCharge = 0,
                                                    CrCurrency = "EUR",
                                                    CrossRate = 0,
                                                    Currency = "EUR",
                                                    DrAmount = fee,
                                                    DrCharge = 0,
                                                    DrCurrency = "EUR",
                                                    ErrCode = 0,
                                                    ErrDesc = null,
                                                    isReconciled = (int)transactionStatus.REVERSED,
                                                    MerchantUserID = 0,
                                                    Rate = 0,
                                                    ReasonForTransfer = null,
                                                    ReceiverAccount = Global.getInstance().FeesAccount.AccountNo,
                                                    ReceiverBankID = null,
                                                    ReceiverID = 0,
                                                    ReceiverLocation = null,
                                                    ReceiverName = Global.getInstance().FeesAccount.Description,
                                                    ReceiverPhone = null,
                                                    ReferenceNo = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3),
                                                    SenderAccount = dbTrx.ReceiverAccount,
                                                    SenderBankID = null,
                                                    SenderID = int.Parse(dbTrx.ReceiverID.ToString()),
                                                    SenderLocation = null,
                                                    SenderName = dbTrx.ReceiverName,
                                                    SenderPhone = dbTrx.ReceiverPhone,
                                                    Status = "APPROVED",
                                                    Tips = 0,
                                                    TranSimID = dbTrx.TranSimID,
                                                    Type = "FeeMerchant"
                                                };

                                                // Merchant fees skip the balance lookup and pass 0
                                                // as the amount under push type "FEEMERCHANT";
                                                // success gives flag 13 and any other reply 83.
                                                string resPT = transactionRepo.PushTransaction("FEEMERCHANT", newTran, 0, null, null);
                                                if (!string.IsNullOrEmpty(resPT) && resPT.ToLower().Trim().Contains("success"))
                                                {
                                                    response.GlobalCode = 0;
                                                    response.FlagCode = 13;
                                                    response.Message = "success";
                                                }
                                                else
                                                {
                                                    response.GlobalCode = 1;
                                                    response.FlagCode = 83;
                                                    response.Message = "An error has occurred";
                                                }
                                            }
                                            else if (fee == 0)
                                            {
                                                // Unlike the sender branch, zero and negative
                                                // merchant fees get separate flags: 14 with success
                                                // for zero, 112 with an error for a negative fee.
                                                // Example of a negative fee: CrAmount 10, Tips 8,
                                                // commission 4, rate 10, flat 0 gives (10 − 8 − 4) ×
                                                // 10 / 100 = −0.20.
                                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + fee);
                                                response.GlobalCode = 0;
                                                response.FlagCode = 14;
                                                response.Message = "success";
                                            }
                                            else
                                            {
                                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + fee);
                                                response.GlobalCode = 1;
                                                response.FlagCode = 112;
                                                response.Message = "An error has occurred";
                                            }
                                        }
                                        else
                                        {
                                            Global.getInstance().Log("Fees", 0, "GetCommission", "ERROR", "Couldnt get commission");
                                            response.GlobalCode = 1;
                                            response.FlagCode = 75;
                                            response.Message = "An error has occurred";
                                        }

                                    }
                                    else
                                    {
                                        // Any other operation type, including the empty string
                                        // GetTrxFees stores for a NULL column, ends this row with
                                        // FlagCode 75, the same flag as a failed commission
                                        // lookup.
                                        Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "not valid: " + feesList.ElementAt(i).Operation.OperationType);
                                        response.GlobalCode = 1;
                                        response.FlagCode = 75;
                                        response.Message = "An error has occurred";
                                    }
                                }
                                // Restores the first failure parked by the loop, so the caller
                                // sees the earliest failing row rather than the last one.
                                if (failedResponse != null)
                                {
                                    response = failedResponse;
                                }
                            }
                        }
                    }
                    else
                    {
                        response = new Common.FeesResponse<object>();

                        // Charging-option path: one Transaction_ChargingOption row keyed by the
                        // parent's TranSimID supplies separate percentage and flat fees for sender
                        // and receiver. Null, which covers both no row and a query error, ends
                        // with FlagCode 109 and nothing pushed.
                        TransactionChargingOption transChOpt = GetTransactionChargingOption(dbTrx.TranSimID);
                        if (transChOpt != null)
                        {
                            decimal feeSender = 0;
                            decimal feeReceiver = 0;


                            // The sender fee is priced on DrAmount. Example: DrAmount 50,
                            // FeePercentageOnSender 2, FlatFeeOnSender 0.30 gives 1.00 + 0.30 =
                            // 1.30.
                            feeSender = Math.Round((dbTrx.DrAmount * transChOpt.FeePercentageOnSender / 100) + transChOpt.FlatFeeOnSender, 2);
                            if (feeSender > 0)
                            {
                                // Sender fee row, built like the SENDER row of the fee-list path
                                // and pushed with type "FEE" after the same balance check; the
                                // flags are 15 on success, 107 on a failed push and 150 on an
                                // unusable balance.
                                Transaction newTran = new Transaction
                                {
                                    Amount = feeSender,
                                    CrAmount = feeSender,
                                    AuthenticationCode = null,
                                    ChannelID = 7,
                                    Comments = null,
                                    CrCharge = 0,
                                    CrCurrency = "EUR",
                                    CrossRate = 0,
                                    Currency = "EUR",
                                    DrAmount = feeSender,
                                    DrCharge = 0,
                                    DrCurrency = "EUR",
                                    ErrCode = 0,
                                    ErrDesc = null,
                                    isReconciled = (int)transactionStatus.REVERSED,
                                    MerchantUserID = 0,
                                    Rate = 0,
                                    ReasonForTransfer = null,
                                    ReceiverAccount = Global.getInstance().FeesAccount.AccountNo,
                                    ReceiverBankID = null,
                                    ReceiverID = 0,
                                    ReceiverLocation = null,
                                    ReceiverName = Global.getInstance().FeesAccount.Description,
                                    ReceiverPhone = null,
                                    ReferenceNo = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3),
                                    SenderAccount = dbTrx.SenderAccount,
                                    SenderBankID = null,
                                    SenderID = dbTrx.SenderID,
                                    SenderLocation = null,
                                    SenderName = dbTrx.SenderName,
                                    SenderPhone = dbTrx.SenderPhone,
                                    Status = "APPROVED",
                                    Tips = 0,
                                    TranSimID = dbTrx.TranSimID,
                                    Type = "Fee"
                                };

                                // The balance is read for the fee row's SenderID, which is the
                                // parent's sender.
                                string tempRes = userRepo.getUserBalance(newTran.SenderID);
                                if (!string.IsNullOrEmpty(tempRes) && tempRes.Contains("!#!"))
                                {
                                    string[] arrBalance = tempRes.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                    decimal userAmount;
                                    bool boolUAmount = decimal.TryParse(arrBalance[0], out userAmount);
                                    decimal userWSCr;
                                    bool boolWSCr = decimal.TryParse(arrBalance[1], out userWSCr);
                                    if (boolUAmount && boolWSCr)
                                    {
                                        string resPT = transactionRepo.PushTransaction("FEE", newTran, userAmount, null, null);
                                        if (!string.IsNullOrEmpty(resPT) && resPT.ToLower().Trim().Contains("success"))
                                        {
                                            response.GlobalCode = 0;
                                            response.FlagCode = 15;
                                            response.Message = "success";
                                        }
                                        else
                                        {
                                            response.GlobalCode = 1;
                                            response.FlagCode = 107;
                                            response.Message = "An error has occurred";
                                        }
                                    }
                                    else
                                    {
                                        Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + newTran.SenderID);
                                        response.GlobalCode = 1;
                                        response.FlagCode = 150;
                                        response.Message = "An error has occurred";
                                    }
                                }
                                else
                                {
                                    Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + newTran.SenderID);
                                    response.GlobalCode = 1;
                                    response.FlagCode = 150;
                                    response.Message = "An error has occurred";
                                }
                            }
                            else if (feeSender == 0)
                            {
                                // A zero sender fee is success 18 and a negative one is error 110;
                                // both only log, and the receiver leg still runs afterwards.
                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + feeSender);
                                response.GlobalCode = 0;
                                response.FlagCode = 18;
                                response.Message = "Success";
                            }
                            else
                            {
                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + feeSender);
                                response.GlobalCode = 1;
                                response.FlagCode = 110;
                                response.Message = "An error has occurred";
                            }

                            // The sender leg's response is set aside and a fresh one is used for
                            // the receiver leg, so the two legs run independently and a failed
                            // sender push does not stop the receiver fee from being charged.
                            Common.FeesResponse<Object> senderResponse = response;
                            response = new Common.FeesResponse<object>();
                            // The receiver fee is priced on CrAmount with the receiver rates.
                            // Example: CrAmount 48, FeePercentageOnReceiver 1, FlatFeeOnReceiver 0
                            // gives 0.48.
                            feeReceiver = Math.Round((dbTrx.CrAmount * transChOpt.FeePercentageOnReceiver / 100) + transChOpt.FlatFeeOnReceiver, 2);
                            if (feeReceiver > 0)
                            {
                                // Receiver fee row: the parent's receiver fills the sender fields,
                                // so the row runs from the receiver's account to the fees account,
                                // while Type stays "Fee" and the push type "FEE" as for the sender
                                // leg. ReceiverID passes through int.Parse, so an out-of-range
                                // value throws into the outer catch.
                                Transaction newTran = new Transaction
                                {
                                    Amount = feeReceiver,
                                    CrAmount = feeReceiver,
                                    AuthenticationCode = null,
                                    ChannelID = 7,
                                    Comments = null,
                                    CrCharge = 0,
                                    CrCurrency = "EUR",
                                    CrossRate = 0,
                                    Currency = "EUR",
                                    DrAmount = feeReceiver,
                                    DrCharge = 0,
                                    DrCurrency = "EUR",
                                    ErrCode = 0,
                                    ErrDesc = null,
                                    isReconciled = (int)transactionStatus.REVERSED,
                                    MerchantUserID = 0,
                                    Rate = 0,
                                    ReasonForTransfer = null,
                                    ReceiverAccount = Global.getInstance().FeesAccount.AccountNo,
                                    ReceiverBankID = null,
                                    ReceiverID = 0,
                                    ReceiverLocation = null,
                                    ReceiverName = Global.getInstance().FeesAccount.Description,
                                    ReceiverPhone = null,
                                    ReferenceNo = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3),
                                    SenderAccount = dbTrx.ReceiverAccount,
                                    SenderBankID = null,
                                    SenderID = int.Parse(dbTrx.ReceiverID.ToString()),
                                    SenderLocation = null,
                                    SenderName = dbTrx.ReceiverName,
                                    SenderPhone = dbTrx.ReceiverPhone,
                                    Status = "APPROVED",
                                    Tips = 0,
                                    TranSimID = dbTrx.TranSimID,
                                    Type = "Fee"
                                };

                                // The balance is read for the receiver, since the receiver fills
                                // this fee row's sender fields.
                                string tempRes = userRepo.getUserBalance(newTran.SenderID);
                                if (!string.IsNullOrEmpty(tempRes) && tempRes.Contains("!#!"))
                                {
                                    string[] arrBalance = tempRes.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                    decimal userAmount;
                                    bool boolUAmount = decimal.TryParse(arrBalance[0], out userAmount);
                                    decimal userWSCr;
                                    bool boolWSCr = decimal.TryParse(arrBalance[1], out userWSCr);
                                    if (boolUAmount && boolWSCr)
                                    {
                                        // Receiver push outcome: 16 on success and 108 otherwise;
                                        // an unusable balance string gives 150, the same flag as
                                        // on the sender side.
                                        string resPT = transactionRepo.PushTransaction("FEE", newTran, userAmount, null, null);
                                        if (!string.IsNullOrEmpty(resPT) && resPT.ToLower().Trim().Contains("success"))
                                        {
                                            response.GlobalCode = 0;
                                            response.FlagCode = 16;
                                            response.Message = "success";
                                        }
                                        else
                                        {
                                            response.GlobalCode = 1;
                                            response.FlagCode = 108;
                                            response.Message = "An error has occurred";
                                        }
                                    }
                                    else
                                    {
                                        Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + newTran.SenderID);
                                        response.GlobalCode = 1;
                                        response.FlagCode = 150;
                                        response.Message = "An error has occurred";
                                    }
                                }
                                else
                                {
                                    Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + newTran.SenderID);
                                    response.GlobalCode = 1;
                                    response.FlagCode = 150;
                                    response.Message = "An error has occurred";
                                }
                            }
                            else if (feeReceiver == 0)
                            {
                                // A zero receiver fee is success 17 and a negative one is error
                                // 111.
                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + feeReceiver);
                                response.GlobalCode = 0;
                                response.FlagCode = 17;
                                response.Message = "Success";
                            }
                            else
                            {
                                Global.getInstance().Log("Fees Engine", 0, "PushFee", "SUCCESS", "Fee is null: " + feeReceiver);
                                response.GlobalCode = 1;
                                response.FlagCode = 111;
                                response.Message = "An error has occurred";
                            }
                            // Final answer: a sender failure takes precedence; otherwise the
                            // receiver leg's response is returned, so a successful sender push
                            // followed by a failed receiver push reports the receiver's error
                            // flag.
                            if (senderResponse.GlobalCode == 1)
                            {
                                response = senderResponse;
                            }
                        }
                        else
                        {
                            response.GlobalCode = 1;
                            response.FlagCode = 109;
                            response.Message = "An error has occurred";
                        }
                    }
                }
                else
                {
                    response.GlobalCode = 1;
                    response.FlagCode = 76;
                    response.Message = "An error has occurred";
                }

                return response;
            }
            catch (Exception ex)
            {
                // An exception anywhere in the method, including parse overflows and push errors,
                // is logged and answered with FlagCode 74; fee rows already pushed by then are not
                // undone here.
                Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "Exception message : " + ex.Message);
                response.GlobalCode = 1;
                response.FlagCode = 74;
                response.Message = "An error has occurred";
                return response;
            }
        }

        //--------------------------------------------------------------------
        // Reverse Fees
        //--------------------------------------------------------------------
        public Common.FeesResponse<Object> ReverseFee(ReverseFeeObj reverseFeeObj, bool isFeeCard)
        {
            // ReverseFee reverses the fee rows of one transaction, or with isFeeCard all
            // unreversed card fees of reverseFeeObj.UserID, by pushing a REVERSED copy of each row
            // through PushTransaction. It returns the first failure met, else the last row's
            // outcome: flag 19 for each reversed row, 22 when there was nothing to reverse, 116
            // when the lookup failed and 115 on an exception.
            Common.FeesResponse<Object> response = null;
            response = new Common.FeesResponse<object>();

            List<Transaction> listFeesTrx = null;
            try
            {
                Global.getInstance().Log("Fees Engine", 0, "ReverseFee", "START", "reverseFeeObj:" + Global.getInstance().serializeToJSON(reverseFeeObj), "isfeeCard", isFeeCard.ToString());
                // With isFeeCard the query ignores transimId and selects by UserID; without it,
                // UserID is ignored and all approved rows of that TranSimID whose type contains
                // "Fee" are returned.
                listFeesTrx = GetAllFeesTransactions(reverseFeeObj.transimId, reverseFeeObj.UserID, isFeeCard);
                // GetAllFeesTransactions returns an empty list when nothing matches and null only
                // on an exception, so an empty result here is success 22 and null is error 116.
                if (listFeesTrx != null)
                {
                    if (listFeesTrx.Count > 0)
                    {
                        Transaction dbFeesTrx = null;
                        Common.FeesResponse<Object> failedResponse = null;
                        for (int i = 0; i < listFeesTrx.Count(); i++)
                        {
                            // Same parking rule as in PushFee: the first failed row's response is
                            // set aside at the start of the next iteration and returned after the
                            // loop, so later successes cannot mask it.
                            if (response.GlobalCode == 1 && failedResponse == null)
                            {
                                failedResponse = response;
                                response = new Common.FeesResponse<object>();
                            }
                            // Only these four types, compared after trimming and upper-casing, are
                            // reversed; any other type the query matched gets FlagCode 126 and no
                            // reversal row.
                            if (listFeesTrx[i].Type.Trim().ToUpper().Equals("FEE") ||
                                listFeesTrx[i].Type.Trim().ToUpper().Equals("FEEMERCHANT") ||
                                listFeesTrx[i].Type.Trim().ToUpper().Equals("FEECARD") ||
                                listFeesTrx[i].Type.Trim().ToUpper().Equals("FEESETTLEMENT"))
                            {
                                // The reversal copies the original row's amounts, parties,
                                // currencies and TranSimID. Keeping the same TranSimID is what
                                // makes the FeeCard queries in GetAllFeesTransactions and
                                // GetUserFeeCard skip the original once this row is stored with
                                // status REVERSED. ChannelID is set to 7, Tips to 0, isReconciled
                                // to 6, and ReferenceNo is generated afresh.
                                dbFeesTrx = new Transaction
                                {
                                    Amount = listFeesTrx[i].Amount,
                                    CrAmount = listFeesTrx[i].CrAmount,
                                    AuthenticationCode = listFeesTrx[i].AuthenticationCode,
                                    ChannelID = 7,
                                    Comments = listFeesTrx[i].Comments,
                                    CrCharge = listFeesTrx[i].CrCharge,
                                    CrCurrency = listFeesTrx[i].CrCurrency,
                                    CrossRate = listFeesTrx[i].CrossRate,
                                    Currency = listFeesTrx[i].Currency,
                                    DrAmount = listFeesTrx[i].DrAmount,
                                    DrCharge = listFeesTrx[i].DrCharge,
                                    DrCurrency = listFeesTrx[i].DrCurrency,
                                    ErrCode = listFeesTrx[i].ErrCode,
                                    ErrDesc = listFeesTrx[i].ErrDesc,
                                    isReconciled = (int)transactionStatus.REVERSED,
                                    MerchantUserID = listFeesTrx[i].MerchantUserID,
                                    Rate = listFeesTrx[i].Rate,
                                    ReasonForTransfer = listFeesTrx[i].ReasonForTransfer,
                                    ReceiverAccount = listFeesTrx[i].ReceiverAccount,
                                    ReceiverBankID = listFeesTrx[i].ReceiverBankID,
                                    ReceiverID = listFeesTrx[i].ReceiverID,
                                    ReceiverLocation = listFeesTrx[i].ReceiverLocation,
                                    ReceiverName = listFeesTrx[i].ReceiverName,
                                    ReceiverPhone = listFeesTrx[i].ReceiverPhone,
                                    ReferenceNo = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3),
                                    SenderAccount = listFeesTrx[i].SenderAccount,
                                    SenderBankID = listFeesTrx[i].SenderBankID,
                                    SenderID = listFeesTrx[i].SenderID,
                                    SenderLocation = listFeesTrx[i].SenderLocation,
                                    SenderName = listFeesTrx[i].SenderName,
                                    SenderPhone = listFeesTrx[i].SenderPhone,
                                    Status = "REVERSED",
                                    Tips = 0,
                                    TranSimID = listFeesTrx[i].TranSimID,
                                    Type = listFeesTrx[i].Type
                                };
                                // strAmount carries either the payer balance, "0", or the marker
                                // "error", which decimal.TryParse rejects, so one parse step
                                // decides between pushing and FlagCode 151.
                                string strAmount = "";
                                bool convertedAmount;
                                decimal convertedAmountVal;
                                // Only FEE and FEECARD reversals read the payer's balance;
                                // FEEMERCHANT and FEESETTLEMENT pass an amount of 0 to
                                // PushTransaction, as PushFee and PushSpecificFee do when pushing
                                // those types.
                                if (listFeesTrx[i].Type.Trim().ToUpper().Equals("FEE") ||
                                    listFeesTrx[i].Type.Trim().ToUpper().Equals("FEECARD"))
                                {
                                    // The balance is read for the fee row's sender, the party the
                                    // original fee was taken from.
                                    string tempRes = userRepo.getUserBalance(dbFeesTrx.SenderID);
                                    if (!string.IsNullOrEmpty(tempRes) && tempRes.Contains("!#!"))
                                    {
                                        string[] arrBalance = tempRes.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                        decimal userAmount;
                                        bool boolUAmount = decimal.TryParse(arrBalance[0], out userAmount);
                                        decimal userWSCr;
                                        bool boolWSCr = decimal.TryParse(arrBalance[1], out userWSCr);
                                        if (boolUAmount && boolWSCr)
                                        {
                                            // The first balance part is turned back into text and
                                            // parsed again below; the second part only has to
                                            // parse.
                                            strAmount = userAmount.ToString();
                                        }
                                        else
                                        {
                                            strAmount = "error";
                                        }
                                    }
                                    else
                                    {
                                        strAmount = "error";
                                    }
                                }
                                else
                                {
                                    strAmount = "0";
                                }
                                convertedAmount = decimal.TryParse(strAmount, out convertedAmountVal);
                                if (convertedAmount)
                                {
                                    // The push type is the original Type trimmed and upper-cased,
                                    // for example "Fee" becomes "FEE", while the row itself keeps
                                    // the original spelling; success gives 19 and any other reply
                                    // 117.
                                    string resPT = transactionRepo.PushTransaction(listFeesTrx[i].Type.Trim().ToUpper(), dbFeesTrx, convertedAmountVal, null, null);
                                    if (!string.IsNullOrEmpty(resPT) && resPT.ToLower().Trim().Contains("success"))
                                    {
                                        response.GlobalCode = 0;
                                        response.FlagCode = 19;
                                        response.Message = "success";
                                    }
                                    else
                                    {
                                        response.GlobalCode = 1;
                                        response.FlagCode = 117;
                                        response.Message = "An error has occurred";
                                    }
                                }
                                else
                                {
                                    Global.getInstance().Log("Fees Engine", 0, "PushFee", "ERROR", "- Couldnt getUserBalance for " + dbFeesTrx.SenderID);
                                    response.GlobalCode = 1;
                                    response.FlagCode = 151;
                                    response.Message = "An error has occurred";
                                }
                            }
                            else
                            {
                                response.GlobalCode = 1;
                                response.FlagCode = 126;
                                response.Message = "An error has occurred";
                            }
                        }
                        if (failedResponse != null)
                        {
                            response = failedResponse;
                        }
                    }
                    else
                    {
                        response.GlobalCode = 0;
                        response.FlagCode = 22;
                        response.Message = "success";
                    }
                }
                else
                {
                    response.GlobalCode = 1;
                    response.FlagCode = 116;
                    response.Message = "An error has occurred";
                }

                return response;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("Fees Engine", 0, "ReverseFee", "ERROR", "Exception message : " + ex.Message);
                // Exceptions are answered with FlagCode 115; reversal rows already pushed for
                // earlier rows stay in place.
                response.GlobalCode = 1;
                response.FlagCode = 115;
                response.Message = "An error has occurred";
                return response;
            }
        }

        //--------------------------------------------------------------------
        // push specific fee 
        //--------------------------------------------------------------------
        public Common.FeesResponse<Object> PushSpecificFee(Transaction transaction)
        {

            // PushSpecificFee charges one standalone fee described by the caller's transaction: a
            // card fee for "FEECARD" or a settlement fee for "FEESETTLEMENT". Any other type falls
            // through both branches and returns the response without codes set by this method. For
            // card fees the passed transaction object is overwritten field by field before
            // pushing, so the caller sees the pushed values afterwards.
            Common.FeesResponse<Object> response = null;
            response = new Common.FeesResponse<object>();
            try
            {
                Global.getInstance().Log("Fees Engine", 0, "PushSpecificFee", "START");

                // The current time is read once and compared inclusively with the campaign window
                // from Global, so a call exactly at either boundary counts as inside it.
                DateTime dtCurrT = DateTime.Now;
                DateTime dtFromCmpgnFreeSuppCard = Global.getInstance().DateFromCampaignFreeSuppCard;
                DateTime dtToCmpgnFreeSuppCard = Global.getInstance().DateToCampaignFreeSuppCard;
                if (transaction.Type.Trim().ToUpper().Equals("FEECARD"))
                {
                    int supplementaryID = 0;
                    // SupplementaryID is text; null or non-numeric text ends the call with
                    // FlagCode 238 before any lookup.
                    bool parseSuccess = transaction.SupplementaryID != null && int.TryParse(transaction.SupplementaryID, out supplementaryID);
                    if (parseSuccess)
                    {
                        // A charge is considered when the card is not supplementary (ID 0) or when
                        // the call falls outside the campaign window; a supplementary card inside
                        // the window returns success 57 and charges nothing. Because the
                        // right-hand test already requires a non-zero ID, the condition amounts to
                        // ID 0 or outside the window.
                        if (supplementaryID == 0 || (supplementaryID != 0 && !(dtCurrT >= dtFromCmpgnFreeSuppCard && dtCurrT <= dtToCmpgnFreeSuppCard)))
                        {
                            // GetUserFeeCard counts this sender's approved, unreversed FeeCard
                            // rows for the same SuppID, so an existing card charge is not repeated
                            // until it has been reversed.
                            string feeCard = GetUserFeeCard(transaction.SenderID, int.Parse(transaction.SupplementaryID));
                            // Only the reply "No records found" (case and surrounding spaces
                            // ignored) leads to charging; a null or empty reply, which
                            // GetUserFeeCard gives on an exception, is error 135, and any "N
                            // record(s) found" reply is success 23 without a new charge.
                            if (!string.IsNullOrEmpty(feeCard) && feeCard.ToLower().Trim().Equals("no records found"))
                            {
                                // A CardHeldAmount of zero or less skips the charge and reports
                                // success 27.
                                if (Global.getInstance().CardHeldAmount > 0)
                                {
                                    // The sender must exist and have a wallet number, which
                                    // becomes SenderAccount; otherwise FlagCode 122.
                                    Models.User dtbUser = userRepo.GetUser(transaction.SenderID);
                                    if (dtbUser != null && !string.IsNullOrEmpty(dtbUser.WalletNumber))
                                    {
                                        string tempRes = userRepo.getUserBalance(dtbUser.UserID);
                                        if (!string.IsNullOrEmpty(tempRes) && tempRes.Contains("!#!"))
                                        {
                                            string[] arrBalance = tempRes.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                            decimal userAmount;
                                            bool boolUAmount = decimal.TryParse(arrBalance[0], out userAmount);
                                            decimal userWSCr;
                                            bool boolWSCr = decimal.TryParse(arrBalance[1], out userWSCr);
                                            if (boolUAmount && boolWSCr)
                                            {
                                                // Both balance parts are added and must cover the
                                                // card amount. Example: "8!#!5" with CardHeldAmount
                                                // 10 passes since 13 ≥ 10, while "3!#!5" fails with
                                                // FlagCode 121. A separator-less or unparsable
                                                // balance string gives 120.
                                                bool check = userAmount + userWSCr >= Global.getInstance().CardHeldAmount;
                                                if (check)
                                                {
                                                    // One reference string serves as ReferenceNo and,
                                                    // through long.Parse, as TranSimID, giving each card
                                                    // fee a TranSimID of its own; long.Parse throws into
                                                    // the catch (FlagCode 119) if the text is not a
                                                    // number within the range of long.
                                                    string reference = DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3);
                                                    // Amount, DrAmount and CrAmount all take the
                                                    // configured card amount, not a value from the
                                                    // caller; SenderID is kept from the caller, while
                                                    // name, phone and account come from the stored user.
                                                    transaction.Amount = Global.getInstance().CardHeldAmount;
                                                    transaction.AuthenticationCode = null;
                                                    transaction.ChannelID = 7;
                                                    transaction.Comments = null;
                                                    transaction.CrAmount = Global.getInstance().CardHeldAmount;
                                                    transaction.CrCharge = 0;
                                                    transaction.CrCurrency = "EUR";
                                                    transaction.CrossRate = 0;
                                                    transaction.Currency = "EUR";
                                                    transaction.DrAmount = Global.getInstance().CardHeldAmount;
                                                    transaction.DrCharge = 0;
                                                    transaction.DrCurrency = "EUR";
                                                    transaction.ErrCode = 0;
                                                    transaction.ErrDesc = null;
                                                    // isReconciled is 1 here, unlike the 6 written on
                                                    // the fee rows built by PushFee and ReverseFee.
                                                    transaction.isReconciled = 1;
                                                    transaction.MerchantUserID = 0;
                                                    transaction.Rate = 0;
                                                    transaction.ReasonForTransfer = null;
                                                    transaction.ReceiverAccount = Global.getInstance().FeesAccount.AccountNo;
                                                    transaction.ReceiverBankID = null;
                                                    transaction.ReceiverID = 0;
                                                    transaction.ReceiverLocation = null;
                                                    transaction.ReceiverName = Global.getInstance().FeesAccount.Description;
                                                    transaction.ReceiverPhone = null;
                                                    transaction.ReferenceNo = reference;
                                                    transaction.SenderAccount = dtbUser.WalletNumber;
                                                    transaction.SenderBankID = null;
                                                    transaction.SenderLocation = null;
                                                    transaction.SenderName = dtbUser.FName + " " + dtbUser.LName;
                                                    transaction.SenderPhone = dtbUser.MobileNo;
                                                    transaction.Status = "APPROVED";
                                                    transaction.Tips = 0;
                                                    transaction.TranSimID = long.Parse(reference);

                                                    // Pushed as "FEECARD" with the first balance part as
                                                    // the amount; the reply counts as success when it
                                                    // contains "SUCCESS" after upper-casing, giving flag
                                                    // 20, else 125.
                                                    string resPT = transactionRepo.PushTransaction("FEECARD", transaction, userAmount, null, null);
                                                    if (!string.IsNullOrEmpty(resPT) && resPT.Trim().ToUpper().Contains("SUCCESS"))
                                                    {
                                                        response.GlobalCode = 0;
                                                        response.FlagCode = 20;
                                                        response.Message = "Success";
                                                    }
                                                    else
                                                    {
                                                        response.GlobalCode = 1;
                                                        response.FlagCode = 125;
                                                        response.Message = "An error has occurred";
                                                    }
                                                }
                                                else
                                                {
                                                    response.GlobalCode = 1;
                                                    response.FlagCode = 121;
                                                    response.Message = "An error has occurred";
                                                }
                                            }
                                            else
                                            {
                                                response.GlobalCode = 1;
                                                response.FlagCode = 120;
                                                response.Message = "An error has occurred";
                                            }
                                        }
                                        else
                                        {
                                            response.GlobalCode = 1;
                                            response.FlagCode = 120;
                                            response.Message = "An error has occurred";
                                        }
                                    }
                                    else
                                    {
                                        response.GlobalCode = 1;
                                        response.FlagCode = 122;
                                        response.Message = "An error has occurred";
                                    }
                                }
                                else
                                {
                                    response.GlobalCode = 0;
                                    response.FlagCode = 27;
                                    response.Message = "success";
                                }
                            }
                            else if (string.IsNullOrEmpty(feeCard))
                            {
                                response.GlobalCode = 1;
                                response.FlagCode = 135;
                                response.Message = "An error has occurred";
                            }
                            else
                            {
                                response.GlobalCode = 0;
                                response.FlagCode = 23;
                                response.Message = "success";
                            }
                        }
                        else
                        {
                            response.GlobalCode = 0;
                            response.FlagCode = 57;
                            response.Message = "Success";
                        }
                    }
                    else
                    {
                        response.GlobalCode = 1;
                        response.FlagCode = 238;
                        response.Message = "An error has occurred";
                    }
                }
                else if (transaction.Type.Trim().ToUpper().Equals("FEESETTLEMENT"))
                {
                    // Settlement fees are pushed as given, with an amount of 0 and no balance
                    // lookup, and only when CrAmount is positive; otherwise FlagCode 149. Success
                    // is 21 and a failed push 126.
                    if (transaction.CrAmount > 0)
                    {
                        string resPT = transactionRepo.PushTransaction("FEESETTLEMENT", transaction, 0, null, null);
                        if (!string.IsNullOrEmpty(resPT) && resPT.Trim().ToUpper().Contains("SUCCESS"))
                        {
                            response.GlobalCode = 0;
                            response.FlagCode = 21;
                            response.Message = "Success";
                        }
                        else
                        {
                            response.GlobalCode = 1;
                            response.FlagCode = 126;
                            response.Message = "An error has occurred";
                        }
                    }
                    else
                    {
                        response.GlobalCode = 1;
                        response.FlagCode = 149;
                        response.Message = "An error has occurred";
                    }
                }

                // Also reached for types that are neither FEECARD nor FEESETTLEMENT, which leave
                // the response as freshly constructed.
                Global.getInstance().Log("Fees Engine", 0, "PushSpecificFee", "END");

                return response;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("Fees Engine", 0, "PushSpecificFee", "ERROR", "Exception message : " + ex.Message);
                // Exceptions, such as a null Type or a failed long.Parse of the reference, are
                // answered with FlagCode 119.
                response.GlobalCode = 1;
                response.FlagCode = 119;
                response.Message = "An error has occurred";
                return response;
            }
        }

        //--------------------------------------------------------------------
        // Get Trx Fees
        //--------------------------------------------------------------------
        public List<Fee> GetTrxFees(int tranId, string type = null, int receiverID = 0, decimal Amount = 0, decimal DrAmount = 0, decimal CrAmount = 0)
        {
            // GetTrxFees runs the stored procedure of the same name and maps each row to a Fee
            // with its OperationOption. It returns null when there are no rows or on any exception
            // and a non-empty list otherwise; callers treat a first-row PercentageFee of -1, -2 or
            // -3 as a sentinel rather than a rate.
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            Fee feeObj = null;
            List<Fee> feesList = null;
            try
            {
                Global.getInstance().Log("Fees", 0, "GetTrxFees", "START", "TranId: " + tranId);
                conn = new System.Data.SqlClient.SqlConnection(Global.getInstance().conString);
                cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
                // Both branches open the connection; the trace flag only adds a log line first.
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetTrxFeess", "DBConnection", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = "GetTrxFees";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                // A lookup by id sends only @tranId, while a quote with tranId 0 or below sends
                // @tranId = 0 plus type, receiver and the three amounts, so the procedure is
                // called with two different parameter sets.
                if (tranId > 0)
                {
                    cmd.Parameters.AddWithValue("@tranId", tranId);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@tranId", 0);
                    cmd.Parameters.AddWithValue("@Type", type);
                    cmd.Parameters.AddWithValue("@ReceiverId", receiverID);
                    cmd.Parameters.AddWithValue("@Amount", Amount);
                    cmd.Parameters.AddWithValue("@DrAmount", DrAmount);
                    cmd.Parameters.AddWithValue("@CrAmount", CrAmount);
                }

                rdr = cmd.ExecuteReader();
                // feesList is only created when the reader has rows, which is why an empty result
                // comes back as null rather than as an empty list.
                if (rdr.HasRows)
                {
                    feesList = new List<Fee>();
                    while (rdr.Read())
                    {
                        feeObj = new Fee();
                        // NULL columns become 0 or the empty string; other values are parsed from
                        // their text form, so a value that fails to parse throws and the whole
                        // method returns null.
                        feeObj.PercentageFee = rdr["FeePercentage"] == DBNull.Value ? 0 : decimal.Parse(rdr["FeePercentage"].ToString());
                        feeObj.FlatFee = rdr["FlatFee"] == DBNull.Value ? 0 : decimal.Parse(rdr["FlatFee"].ToString());
                        feeObj.Operation = new OperationOption();
                        feeObj.Operation.OperationId = rdr["OperationID"] == DBNull.Value ? 0 : int.Parse(rdr["OperationID"].ToString());
                        feeObj.Operation.OperationType = rdr["OperationType"] == DBNull.Value ? "" : rdr["OperationType"].ToString();
                        feesList.Add(feeObj);
                    }
                }
                // Closed here on success; the finally block closes it only if it is still open,
                // which covers the exception path.
                conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetTrxFeess", "DBConnection", "Closed");
                }
                Global.getInstance().Log("Fees", 0, "GetTrxFeess", "END", "List : " + Global.getInstance().serializeToJSON(feesList));
                return feesList;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("Fees", 0, "GetTrxFeess", "ERROR", "Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        //--------------------------------------------------------------------
        // GetTransactionChargingOption
        //--------------------------------------------------------------------
        public TransactionChargingOption GetTransactionChargingOption(long TranSimID)
        {
            // GetTransactionChargingOption reads the Transaction_ChargingOption row for a
            // TranSimID. If several rows match, each read overwrites the previous object and the
            // last one is returned; no row or any exception gives null.
            TransactionChargingOption TransOption = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Global.getInstance().Log("Fees", 0, "GetTransactionChargingOption", "START", "No Parameters Available");
                conn = new System.Data.SqlClient.SqlConnection(Global.getInstance().conString);
                cmd = new System.Data.SqlClient.SqlCommand();
                string Query = "select * from Transaction_ChargingOption  where tranSimId = @transimId";
                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetTransactionChargingOption", "DBConnection", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = Query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@transimId", TranSimID);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        TransOption = new TransactionChargingOption();
                        TransOption.transimId = rdr["tranSimID"] == DBNull.Value ? 0 : long.Parse(rdr["tranSimID"].ToString());
                        TransOption.OperationId = rdr["OperationId"] == DBNull.Value ? 0 : int.Parse(rdr["OperationId"].ToString());

                        // NULL rates and flat fees read as 0, so a leg with no configured values
                        // prices to a zero fee, which PushFee reports as success.
                        TransOption.FeePercentageOnSender = rdr["FeePercentageOnSender"] == DBNull.Value ? 0 : decimal.Parse(rdr["FeePercentageOnSender"].ToString());
                        TransOption.FeePercentageOnReceiver = rdr["FeePercentageOnReceiver"] == DBNull.Value ? 0 : decimal.Parse(rdr["FeePercentageOnReceiver"].ToString());
                        TransOption.FlatFeeOnReceiver = rdr["FlatFeeOnReceiver"] == DBNull.Value ? 0 : decimal.Parse(rdr["FlatFeeOnReceiver"].ToString());
                        TransOption.FlatFeeOnSender = rdr["FlatFeeOnSender"] == DBNull.Value ? 0 : decimal.Parse(rdr["FlatFeeOnSender"].ToString());

                    }
                }
                conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetTransactionChargingOption", "DBConnection", "Closed");
                }
                Global.getInstance().Log("Fees", 0, "GetTransactionChargingOption", "END", "Returned Charging Option :  " + Global.getInstance().serializeToJSON(TransOption));
                return TransOption;
            }
            catch (System.Exception ex)
            {
                Global.getInstance().Log("Fees", 0, "GetTransactionChargingOption", "ERROR", "Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        //--------------------------------------------------------------------
        // Get All Fees Transactions
        //--------------------------------------------------------------------
        public List<Transaction> GetAllFeesTransactions(long transimId, long UserID, bool isFeeCard)
        {
            // GetAllFeesTransactions loads fee rows into full Transaction objects for ReverseFee.
            // It returns an empty list when nothing matches and null only when an exception
            // occurs, including a timestamp column that does not match yyMMddHHmmssfff.
            List<Transaction> feesTransactions = null;
            Transaction feesTransaction = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                Global.getInstance().Log("Fees", 0, "GetAllFeesTransactions", "START", "transimId :" + transimId);
                conn = new System.Data.SqlClient.SqlConnection(Global.getInstance().conString);
                cmd = new System.Data.SqlClient.SqlCommand();
                string sql;
                if (isFeeCard)
                {
                    // FeeCard mode: the user's approved FeeCard rows whose TranSimID has no
                    // REVERSED row, across all TranSimIDs; the same filter as GetUserFeeCard
                    // without the SuppID condition.
                    sql = "select t1.* from transactions t1 " +
                    "where t1.type = @Type and t1.status = @StatusApp and t1.SenderID = @SenderID and t1.TranSimID not in (select transimid from transactions" +
                    " where status = @StatusRev and TranSimID = t1.TranSimID)";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@Type", "FeeCard");
                    cmd.Parameters.AddWithValue("@StatusApp", "APPROVED");
                    cmd.Parameters.AddWithValue("@StatusRev", "REVERSED");
                    cmd.Parameters.AddWithValue("@SenderID", UserID);
                    cmd.CommandText = sql;
                }
                else
                {
                    // Per-transaction mode: approved rows of one TranSimID whose type contains
                    // "Fee", which covers the Fee, FeeMerchant, FeeCard and FeeSettlement rows
                    // written by this class; this query has no REVERSED filter.
                    sql = "select * from transactions where type like '%Fee%' and status = 'APPROVED' and transimID = @transimID ";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@transimID", transimId);
                    cmd.CommandText = sql;
                }


                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetAllFeesTransactions", "DBConnection", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    feesTransactions = new List<Transaction>();
                    while (rdr.Read())
                    {
                        feesTransaction = new Transaction();
                        feesTransaction.ID = rdr["ID"] == DBNull.Value ? 0 : int.Parse(rdr["ID"].ToString());
                        feesTransaction.TranID = rdr["TranID"] == DBNull.Value ? 0 : int.Parse(rdr["TranID"].ToString());
                        feesTransaction.TranSimID = rdr["TranSimID"] == DBNull.Value ? 0 : long.Parse(rdr["TranSimID"].ToString());
                        feesTransaction.Type = rdr["Type"] == DBNull.Value ? "" : rdr["Type"].ToString();
                        feesTransaction.Status = rdr["Status"] == DBNull.Value ? "" : rdr["Status"].ToString();
                        feesTransaction.SenderID = rdr["SenderID"] == DBNull.Value ? 0 : int.Parse(rdr["SenderID"].ToString());
                        // ReceiverID and MerchantUserID are read as long, while ID, TranID and
                        // SenderID are read as int; a value beyond the int range makes int.Parse
                        // throw and the method return null.
                        feesTransaction.ReceiverID = rdr["ReceiverID"] == DBNull.Value ? 0 : long.Parse(rdr["ReceiverID"].ToString());
                        feesTransaction.MerchantUserID = rdr["MerchantUserID"] == DBNull.Value ? 0 : long.Parse(rdr["MerchantUserID"].ToString());
                        feesTransaction.SenderName = rdr["SenderName"] == DBNull.Value ? "" : rdr["SenderName"].ToString();
                        feesTransaction.ReceiverName = rdr["ReceiverName"] == DBNull.Value ? "" : rdr["ReceiverName"].ToString();
                        feesTransaction.SenderAccount = rdr["SenderAccount"] == DBNull.Value ? "" : rdr["SenderAccount"].ToString();
                        feesTransaction.ReceiverAccount = rdr["ReceiverAccount"] == DBNull.Value ? "" : rdr["ReceiverAccount"].ToString();
                        feesTransaction.SenderPhone = rdr["SenderPhone"] == DBNull.Value ? "" : rdr["SenderPhone"].ToString();
                        feesTransaction.ReceiverPhone = rdr["ReceiverPhone"] == DBNull.Value ? "" : rdr["ReceiverPhone"].ToString();
                        feesTransaction.SenderLocation = rdr["SenderLocation"] == DBNull.Value ? "" : rdr["SenderLocation"].ToString();
                        feesTransaction.ReceiverLocation = rdr["ReceiverLocation"] == DBNull.Value ? "" : rdr["ReceiverLocation"].ToString();
                        feesTransaction.SenderBankID = rdr["SenderBankID"] == DBNull.Value ? "" : rdr["SenderBankID"].ToString();
                        feesTransaction.ReceiverBankID = rdr["ReceiverBankID"] == DBNull.Value ? "" : rdr["ReceiverBankID"].ToString();
                        feesTransaction.Amount = rdr["Amount"] == DBNull.Value ? 0 : decimal.Parse(rdr["Amount"].ToString());
                        feesTransaction.Tips = rdr["Tips"] == DBNull.Value ? 0 : decimal.Parse(rdr["Tips"].ToString());
                        feesTransaction.Currency = rdr["Currency"] == DBNull.Value ? "" : rdr["Currency"].ToString();
                        feesTransaction.DrCurrency = rdr["DrCurrency"] == DBNull.Value ? "" : rdr["DrCurrency"].ToString();
                        feesTransaction.CrCurrency = rdr["CrCurrency"] == DBNull.Value ? "" : rdr["CrCurrency"].ToString();
                        feesTransaction.DrAmount = rdr["DrAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["DrAmount"].ToString());
                        feesTransaction.CrAmount = rdr["CrAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["CrAmount"].ToString());
                        feesTransaction.Rate = rdr["Rate"] == DBNull.Value ? 0 : decimal.Parse(rdr["Rate"].ToString());
                        feesTransaction.CrossRate = rdr["CrossRate"] == DBNull.Value ? 0 : decimal.Parse(rdr["CrossRate"].ToString());
                        feesTransaction.DrCharge = rdr["DrCharge"] == DBNull.Value ? 0 : decimal.Parse(rdr["DrCharge"].ToString());
                        feesTransaction.CrCharge = rdr["CrCharge"] == DBNull.Value ? 0 : decimal.Parse(rdr["CrCharge"].ToString());
                        feesTransaction.AuthenticationCode = rdr["AuthenticationCode"] == DBNull.Value ? "" : rdr["AuthenticationCode"].ToString();
                        feesTransaction.ChannelID = rdr["ChannelID"] == DBNull.Value ? 0 : int.Parse(rdr["ChannelID"].ToString());
                        // Timestamps are text in yyMMddHHmmssfff form, the same form
                        // InsertReversedFee writes; NULL or empty text becomes DateTime.MinValue
                        // and any other form throws.
                        feesTransaction.TimeStampCreated = rdr["TimeStampCreated"] == DBNull.Value ? DateTime.MinValue :
                                                            rdr["TimeStampCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["TimeStampCreated"].ToString(), "yyMMddHHmmssfff", null);
                        feesTransaction.TimeStampTreated = rdr["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue :
                                                            rdr["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);
                        feesTransaction.ReferenceNo = rdr["ReferenceNo"] == DBNull.Value ? "" : rdr["ReferenceNo"].ToString();
                        feesTransaction.ErrCode = rdr["ErrCode"] == DBNull.Value ? 0 : int.Parse(rdr["ErrCode"].ToString());
                        feesTransaction.ErrDesc = rdr["ErrDesc"] == DBNull.Value ? "" : rdr["ErrDesc"].ToString();
                        feesTransaction.Comments = rdr["Comments"] == DBNull.Value ? "" : rdr["Comments"].ToString();
                        feesTransaction.isReconciled = rdr["isReconciled"] == DBNull.Value ? 0 : int.Parse(rdr["isReconciled"].ToString());
                        feesTransaction.ReasonForTransfer = rdr["ReasonForTransfer"] == DBNull.Value ? "" : rdr["ReasonForTransfer"].ToString();
                        feesTransactions.Add(feesTransaction);
                    }
                }
                else
                {
                    // An empty list, not null, signals no matches, so ReverseFee can tell "nothing
                    // to reverse" apart from a failed query.
                    feesTransactions = new List<Transaction>();
                }

                conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetAllFeesTransactions", "DBConnection", "Closed");
                }
                Global.getInstance().Log("Fees", 0, "GetAllFeesTransactions", "END", "List size : " + feesTransactions.Count);
                return feesTransactions;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("Fees", 0, "GetAllFeesTransactions", "ERROR", "Exception message : " + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        //--------------------------------------------------------------------
        // Insert Reversed Fee into transactions and Update Balance
        //--------------------------------------------------------------------
        public string InsertReversedFee(Transaction dbFeesTrx)
        {
            // InsertReversedFee applies a fee reversal directly in the database: it inserts a
            // REVERSED fee row, lowers the fees account balance and raises the sender's
            // WS_CrBalance by the same Amount, all in one SqlTransaction. It returns "success"
            // after a commit and "error" after a rollback or any failure, and sends a back-office
            // notification when it rolls back.
            SqlCommand com = null;
            SqlConnection conn = null;
            SqlTransaction sqlTran = null;
            // error is set by any failed step and gates every later step, so the first failure
            // skips the rest and leads to rollback.
            bool error = false;
            try
            {
                // balance collects the new balances returned by the two updates for the trace log,
                // for example "/Fees Account, Debit:2.50, Balance:997.50/User ID:42, Credit:2.50,
                // WS_CrBalance:12.50".
                string balance = "";
                string update_balance_result = "";
                Global.getInstance().Log("Fees", 0, "InsertReversedFee", "START", "Transaction:" + Global.getInstance().serializeToJSON(dbFeesTrx));
                conn = new System.Data.SqlClient.SqlConnection(Global.getInstance().conString);
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "InsertReversedFee", "DBConnection", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                com = conn.CreateCommand();
                sqlTran = conn.BeginTransaction("InsertReversedFee");
                com.Connection = conn;
                // The command is enlisted in the transaction because SqlClient refuses to execute
                // a command on a connection with a pending local transaction unless the command's
                // Transaction is set.
                com.Transaction = sqlTran;
                try
                {
                    // A TranID of 0 from GetTranIDonSimulation marks failure and skips all writes;
                    // the id is fetched through transactionRepo, not through the command built
                    // here.
                    int TranID = transactionRepo.GetTranIDonSimulation();
                    if (TranID == 0)
                    {
                        error = true;
                    }
                    if (!error)
                    {
                        // The column list and the VALUES list are in the same order; adding a
                        // column means adding it to both and adding the matching parameter.
                        com.CommandText = "INSERT INTO [dbo].[Transactions]\r\n" +
                                                        "           ([TranID]\r\n" +
                                                        "           ,[TranSimID]\r\n" +
                                                        "           ,[Type]\r\n" +
                                                        "           ,[Status]\r\n" +
                                                        "           ,[SenderID]\r\n" +
                                                        "           ,[ReceiverID]\r\n" +
                                                        "           ,[MerchantUserID]\r\n" +
                                                        "           ,[SenderName]\r\n" +
                                                        "           ,[ReceiverName]\r\n" +
                                                        "           ,[SenderAccount]\r\n" +
                                                        "           ,[ReceiverAccount]\r\n" +
                                                        "           ,[SenderPhone]\r\n" +
                                                        "           ,[ReceiverPhone]\r\n" +
                                                        "           ,[SenderLocation]\r\n" +
                                                        "           ,[ReceiverLocation]\r\n" +
                                                        "           ,[SenderBankID]\r\n" +
                                                        "           ,[ReceiverBankID]\r\n" +
                                                        "           ,[Amount]\r\n" +
                                                        "           ,[Tips]\r\n" +
                                                        "           ,[Currency]\r\n" +
                                                        "           ,[DrAmount]\r\n" +
                                                        "           ,[CrAmount]\r\n" +
                                                        "           ,[DrCurrency]\r\n" +
                                                        "           ,[CrCurrency]\r\n" +
                                                        "           ,[Rate]\r\n" +
                                                        "           ,[CrossRate]\r\n" +
                                                        "           ,[DrCharge]\r\n" +
                                                        "           ,[CrCharge]\r\n" +
                                                        "           ,[AuthenticationCode]\r\n" +
                                                        "           ,[ChannelID]\r\n" +
                                                        "           ,[TimeStampCreated]\r\n" +
                                                        "           ,[TimeStampTreated]\r\n" +
                                                        "           ,[ReferenceNo]\r\n" +
                                                        "           ,[ErrCode]\r\n" +
                                                        "           ,[ErrDesc]\r\n" +
                                                        "           ,[Comments]                  \r\n" +
                                                        "           ,[isReconciled]) \r\n" +
                                                        "     \r\n" +
                                                        "     VALUES\r\n" +
                                                        "           (@TranID, \r\n" +
                                                        "           @TranSimID, \r\n" +
                                                        "           @Type, \r\n" +
                                                        "           @Status, \r\n" +
                                                        "           @SenderID, \r\n" +
                                                        "           @ReceiverID, \r\n" +
                                                        "           @MerchantUserID,\r\n" +
                                                        "           @SenderName, \r\n" +
                                                        "           @ReceiverName, \r\n" +
                                                        "           @SenderAccount, \r\n" +
                                                        "           @ReceiverAccount, \r\n" +
                                                        "           @SenderPhone, \r\n" +
                                                        "           @ReceiverPhone, \r\n" +
                                                        "           @SenderLocation, \r\n" +
                                                        "           @ReceiverLocation, \r\n" +
                                                        "           @SenderBankID, \r\n" +
                                                        "           @ReceiverBankID,\r\n" +
                                                        "           @Amount,\r\n" +
                                                        "           @Tips, \r\n" +
                                                        "           @Currency, \r\n" +
                                                        "           @DrAmount,\r\n" +
                                                        "           @CrAmount,\r\n" +
                                                        "           @DrCurrency,\r\n" +
                                                        "           @CrCurrency, \r\n" +
                                                        "           @Rate, \r\n" +
                                                        "           @CrossRate, \r\n" +
                                                        "           @DrCharge, \r\n" +
                                                        "           @CrCharge, \r\n" +
                                                        "           @AuthenticationCode, \r\n" +
                                                        "           @ChannelID, \r\n" +
                                                        "           @TimeStampCreated, \r\n" +
                                                        "           @TimeStampTreated,\r\n" +
                                                        "           @ReferenceNo, \r\n" +
                                                        "           @ErrCode, \r\n" +
                                                        "           @ErrDesc, \r\n" +
                                                        "           @Comments, \r\n" +
                                                        "           @isReconciled) ";
                        com.Parameters.Clear();
                        com.Parameters.AddWithValue("@TranID", TranID);
                        com.Parameters.AddWithValue("@TranSimID", dbFeesTrx.TranSimID);
                        com.Parameters.AddWithValue("@Type", dbFeesTrx.Type);
                        // Status is the enum name "REVERSED"; ReceiverID and MerchantUserID are 0
                        // and the receiver is always the fees account from Global, whatever the
                        // passed row held.
                        com.Parameters.AddWithValue("@Status", System.Enum.GetName(typeof(FeesRepository.transactionStatus), FeesRepository.transactionStatus.REVERSED));
                        com.Parameters.AddWithValue("@SenderID", dbFeesTrx.SenderID);
                        com.Parameters.AddWithValue("@ReceiverID", 0);
                        com.Parameters.AddWithValue("@MerchantUserID", 0);
                        com.Parameters.AddWithValue("@SenderName", dbFeesTrx.SenderName);
                        com.Parameters.AddWithValue("@ReceiverName", Global.getInstance().FeesAccount.Description);
                        com.Parameters.AddWithValue("@SenderAccount", dbFeesTrx.SenderAccount);
                        com.Parameters.AddWithValue("@ReceiverAccount", Global.getInstance().FeesAccount.AccountNo);
                        // Phones, locations, bank ids, authentication code and error fields are
                        // stored as NULL regardless of the passed row.
                        com.Parameters.AddWithValue("@SenderPhone", System.DBNull.Value);
                        com.Parameters.AddWithValue("@ReceiverPhone", System.DBNull.Value);
                        com.Parameters.AddWithValue("@SenderLocation", System.DBNull.Value);
                        com.Parameters.AddWithValue("@ReceiverLocation", System.DBNull.Value);
                        com.Parameters.AddWithValue("@SenderBankID", System.DBNull.Value);
                        com.Parameters.AddWithValue("@ReceiverBankID", System.DBNull.Value);
                        com.Parameters.AddWithValue("@Amount", dbFeesTrx.Amount);
                        com.Parameters.AddWithValue("@Tips", 0);
                        com.Parameters.AddWithValue("@Currency", "EUR");
                        com.Parameters.AddWithValue("@DrAmount", dbFeesTrx.DrAmount);
                        com.Parameters.AddWithValue("@CrAmount", dbFeesTrx.CrAmount);
                        com.Parameters.AddWithValue("@DrCurrency", "EUR");
                        com.Parameters.AddWithValue("@CrCurrency", "EUR");
                        com.Parameters.AddWithValue("@Rate", 0);
                        com.Parameters.AddWithValue("@CrossRate", 0);
                        com.Parameters.AddWithValue("@DrCharge", 0);
                        com.Parameters.AddWithValue("@CrCharge", 0);
                        com.Parameters.AddWithValue("@AuthenticationCode", System.DBNull.Value);
                        // ChannelID is 6 here, while the reversal rows pushed by ReverseFee carry
                        // 7.
                        com.Parameters.AddWithValue("@ChannelID", 6);
                        // The created, treated and reference timestamps each read DateTime.Now
                        // separately, so they can differ by a few milliseconds.
                        com.Parameters.AddWithValue("@TimeStampCreated", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
                        com.Parameters.AddWithValue("@TimeStampTreated", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
                        com.Parameters.AddWithValue("@ReferenceNo", System.DateTime.Now.ToString("yyMMddHHmmssfff") + Global.getInstance().GenRandomSerialNum(3));
                        com.Parameters.AddWithValue("@ErrCode", System.DBNull.Value);
                        com.Parameters.AddWithValue("@ErrDesc", System.DBNull.Value);
                        // An empty Comments value is stored as NULL rather than as an empty
                        // string.
                        if (string.IsNullOrEmpty(dbFeesTrx.Comments))
                        {
                            com.Parameters.AddWithValue("@Comments", System.DBNull.Value);
                        }
                        else
                        {
                            com.Parameters.AddWithValue("@Comments", dbFeesTrx.Comments);
                        }
                        com.Parameters.AddWithValue("@isReconciled", (int)transactionStatus.REVERSED);
                        // Exactly one inserted row is required; any other count marks an error.
                        int obj = com.ExecuteNonQuery();
                        if (obj != 1)
                        {
                            error = true;
                        }
                        if (!error)
                        {
                            // Debits the fees account matched by both description and number;
                            // OUTPUT inserted.balance returns the new balance, and no returned row
                            // means no account matched, which is an error. Example: balance 1000
                            // and Amount 2.50 leave 997.50.
                            com.CommandText = "update SysAccounts set DateChanged=@DateChanged, Balance=Balance - @Fees output inserted.balance where description=@Description and AccountNo=@AccountNo";
                            com.Parameters.Clear();
                            com.Parameters.AddWithValue("@Fees", dbFeesTrx.Amount);
                            com.Parameters.AddWithValue("@Description", Global.getInstance().FeesAccount.Description);
                            com.Parameters.AddWithValue("@AccountNo", Global.getInstance().FeesAccount.AccountNo);
                            com.Parameters.AddWithValue("@DateChanged", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
                            SqlDataReader rd = com.ExecuteReader();

                            if (!rd.HasRows)
                            {
                                error = true;
                                rd.Close();
                            }
                            else
                            {
                                rd.Read();
                                balance = balance + "/Fees Account, Debit:" + dbFeesTrx.Amount + ", Balance:" + rd[0];

                                // Closing the reader before the next command is required: without
                                // MARS a SqlConnection allows only one open data reader at a time.
                                rd.Close();
                            }

                            if (!error)
                            {
                                // Credits the same Amount to the sender's WS_CrBalance; a missing
                                // User_Balance row returns no OUTPUT row and marks an error, so
                                // the fees-account debit is rolled back with it.
                                com.CommandText = "update User_Balance set DateChanged=@DateChanged, WS_CrBalance=WS_CrBalance + @Fees output inserted.WS_CrBalance where UserId = @senderID";
                                com.Parameters.Clear();
                                com.Parameters.AddWithValue("@Fees", dbFeesTrx.Amount);
                                com.Parameters.AddWithValue("@senderID", dbFeesTrx.SenderID);
                                com.Parameters.AddWithValue("@DateChanged", System.DateTime.Now.ToString("yyMMddHHmmssfff"));
                                SqlDataReader rdr = com.ExecuteReader();

                                if (!rdr.HasRows)
                                {
                                    error = true;
                                    rdr.Close();
                                }
                                else
                                {
                                    rdr.Read();
                                    balance = balance + "/User ID:" + dbFeesTrx.SenderID + ", Credit:" + dbFeesTrx.Amount + ", WS_CrBalance:" + rdr[0];
                                    rdr.Close();
                                }
                            }
                        }
                    }

                    if (!error)
                    {
                        // Commit happens only when the insert and both updates succeeded; the
                        // balance trace is logged only when isTrace is set.
                        sqlTran.Commit();
                        conn.Close();
                        if (Global.getInstance().isTrace)
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "DBConnection", "Closed");
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "LOG BALANCE", balance);
                        }
                        update_balance_result = "success";
                    }
                    else
                    {
                        // Rollback undoes the insert and any update already applied, and a
                        // back-office notification with priority 1 reports the reference number.
                        sqlTran.Rollback();
                        Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR-Transaction RollBack. Reference Number : " + dbFeesTrx.ReferenceNo, "Wrong Number Of RowsAffected");

                        //send notification
                        ModuleNotification modNotification = new ModuleNotification();
                        modNotification.subject = "Transaction Roll Back-Fees  ";
                        modNotification.body = "Wrong Number Of RowsAffected during " + "Fees  Transaction  sql transaction. " + "Reference Number : " + dbFeesTrx.ReferenceNo;
                        modNotification.date = System.DateTime.Now;
                        modNotification.module_name = "velvoVel";
                        modNotification.priority = 1;
                        string result = Global.getInstance().pushBOModuleNotification(modNotification);
                        // A reply of "false" or "error" (case ignored) is logged as NOT NOTIFIED
                        // and anything else as NOTIFIED; either way the method answers "error".
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "NOT NOTIFIED => Wrong Number Of RowsAffected during " + "Ixririo To GUL  Transaction reversal sql transaction. " + "Reference Number : " + dbFeesTrx.ReferenceNo);
                        }
                        else
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "NOTIFIED => Wrong Number Of RowsAffected during " + "Ixririo To GUL  Transaction reversal sql transaction. " + "Reference Number : " + dbFeesTrx.ReferenceNo);
                        }

                        update_balance_result = "error";
                    }
                }
                catch (Exception ex)
                {
                    // An exception inside the transaction triggers a rollback and a notification;
                    // if the rollback itself throws, the nested handler still closes the
                    // connection and sends a notification saying the rollback failed. Both paths
                    // return "error".
                    try
                    {
                        sqlTran.Rollback();
                        conn.Close();
                        Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR-Transaction RollBack. Reference Number : " + dbFeesTrx.ReferenceNo, "Exception Message : " + ex.Message);

                        //send notification
                        ModuleNotification modNotification = new ModuleNotification();
                        modNotification.subject = "Transaction Roll Back-FeesTransaction";
                        modNotification.body = "Exception occurred during " + "FeesTransaction  Transaction  sql transaction : " + ex.Message + ". Reference Number : " + dbFeesTrx.ReferenceNo;
                        modNotification.date = System.DateTime.Now;
                        modNotification.module_name = "velvoVel";
                        modNotification.priority = 1;
                        string result = Global.getInstance().pushBOModuleNotification(modNotification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "NOT NOTIFIED => Exception occurred during " + "FeesTransaction  Transaction  sql transaction : " + ex.Message + ". Reference Number : " + dbFeesTrx.ReferenceNo);
                        }
                        else
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "NOTIFIED => Exception occurred during " + "FeesTransaction  Transaction  sql transaction : " + ex.Message + ". Reference Number : " + dbFeesTrx.ReferenceNo);
                        }

                        update_balance_result = "error";
                    }
                    catch (Exception ex2)
                    {
                        conn.Close();
                        Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR-Could Not Roll Back Transaction, Reference Number : " + dbFeesTrx.ReferenceNo, "Exception Message : " + ex2.Message);

                        //send notification
                        ModuleNotification modNotification = new ModuleNotification();
                        modNotification.subject = "Transaction Roll Back-FeesTransaction  Reversed";
                        modNotification.body = "Exception occurred during " + "FeesTransaction" + "  Transaction  sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + dbFeesTrx.ReferenceNo;
                        modNotification.date = System.DateTime.Now;
                        modNotification.module_name = "velvoVel";
                        modNotification.priority = 1;
                        string result = Global.getInstance().pushBOModuleNotification(modNotification);
                        if (result.ToLower().Trim().Equals("false") || result.ToLower().Equals("error"))
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "NOT NOTIFIED => Exception occurred during " + "FeesTransaction" + "  Transaction  sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + dbFeesTrx.ReferenceNo);
                        }
                        else
                        {
                            Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "NOTIFIED => Exception occurred during " + "FeesTransaction" + "  Transaction  sql transaction-could not roll back transaction : " + ex2.Message + ". Reference Number : " + dbFeesTrx.ReferenceNo);
                        }

                        update_balance_result = "error";
                    }
                }
                // END logs the final status on the commit path and on both rollback paths.
                Global.getInstance().Log("Fees", 0, "InsertReversedFee", "END", "Update Status : " + update_balance_result);
                return update_balance_result;

            }
            catch (Exception ex)
            {
                Global.getInstance().Log("Fees", 0, "InsertReversedFee", "ERROR", "Exception message : " + ex.Message);
                // Failures before the transaction starts, such as opening the connection, land
                // here and return "error" without a notification.
                return "error";
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// GetUserFeeCard counts approved FeeCard rows sent by UserID for the given supplementary
        /// id whose TranSimID has no REVERSED row, and reports the count as text: "No records
        /// found" for none, "N record(s) found" otherwise (e.g. "2 record(s) found"), or null on an
        /// exception. PushSpecificFee compares the reply with the first text to decide whether to
        /// charge.
        /// </summary>
        public string GetUserFeeCard(int UserID, int SuppID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            string returnResult = "";
            try
            {
                Global.getInstance().Log("Fees", 0, "GetUserFeeCard", "START", "UserID: ", UserID.ToString(), "SuppID", SuppID.ToString());
                conn = new System.Data.SqlClient.SqlConnection(Global.getInstance().conString);
                cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = conn;
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetUserFeeCard", "DBConnection", "Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // SuppID 0 matches only rows whose joined SuppID is NULL, which thanks to the left
                // join includes fee rows with no Transactions_AdditionalInfo row; a non-zero
                // SuppID matches rows with exactly that id.
                cmd.CommandText = "select t1.id from transactions t1\r\n" +
                "left  join Transactions_AdditionalInfo tad on tad.TranSimID=t1.TranSimID\r\n" +
                "where t1.type = @Type\r\n" +
                "and t1.status = @StatusApp \r\n" +
                "and t1.SenderID = @SenderID \r\n" +
                "and  ((tad.SuppID = @SuppID and @SuppID <> 0) or ( @SuppID = 0 and tad.SuppID is null ) )\r\n" +
                "and t1.TranSimID not in (select transimid from transactions where status = @StatusRev and TranSimID = t1.TranSimID)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Type", "FeeCard");
                cmd.Parameters.AddWithValue("@StatusApp", "APPROVED");
                cmd.Parameters.AddWithValue("@StatusRev", "REVERSED");
                cmd.Parameters.AddWithValue("@SenderID", UserID);
                cmd.Parameters.AddWithValue("@SuppID", SuppID);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    int count = 0;
                    while (rdr.Read())
                    {
                        count++;
                    }
                    returnResult = count + " record(s) found";
                }
                else
                {
                    returnResult = "No records found";
                }
                conn.Close();

                if (Global.getInstance().isTrace)
                {
                    Global.getInstance().Log("Fees", 0, "GetUserFeeCard", "DBConnection", "Closed");
                }
                Global.getInstance().Log("Fees", 0, "GetUserFeeCard", "END", "returnResult : " + returnResult);

                return returnResult;
            }
            catch (Exception ex)
            {
                Global.getInstance().Log("Fees", 0, "GetUserFeeCard", "ERROR", "Exception message : " + ex.Message);
                // Null signals a failed query; PushSpecificFee turns it into FlagCode 135.
                return null;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }
    }
}
