/*
 * Drives the card-transaction routes end to end. Payments and reversals shaped like card-processor
 * messages are posted through Api. The answer codes, the rows and balances left in the database,
 * and in places the site's daily log file and the mail pickup folder are then checked. Payment
 * builds each message, and Reversal derives its reversal by copying it and pointing back at its
 * message type, trace number, date and time. All tests share one database for the run, so balances
 * are compared before and after a request, not as absolute values.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace velvoVel.Tests
{
    [Collection("StandIns")]
    public class TransactionTests
    {
        /// <summary>
        /// Shared by every Payment call in the run, so each message gets a new trace number,
        /// starting at 100001.
        /// </summary>
        static int stan = 100000;

        /// <summary>A card payment as the card processor sends it; amounts in EUR minor units.</summary>
        internal static JObject Payment(long cents, string type = "C_WalletToMerchantPOS", string pan = "4111110000000011", string acctNo = "10001",
            string currency = "978", string mcc = "5411", string merchant = "Corner Shop")
        {
            // Amounts are 12 zero-padded digits of minor units; 2000 becomes "000000002000". The
            // same string is used as the settlement amount.
            string amount = cents.ToString().PadLeft(12, '0');
            // The trace number also forms the retrieval reference; 100001 gives "RRN000100001".
            string trace = (++stan).ToString();
            return JObject.FromObject(new
            {
                CardNumber = pan,
                AccountIdentification1 = acctNo,
                TransactionType = type,
                TransactionAmount = amount,
                TransactionCurrency = currency,
                SettlementAmount = amount,
                SettlementCurrency = "978",
                ConversionRate = "61000000",
                MessageType = "0100",
                SystemTraceAuditNumber = trace,
                TransactionDate = "1210",
                TransactionTime = "120000",
                RetrievalReferenceNo = "RRN000" + trace,
                MerchantDetails = new { MerchantType = mcc, CardAcceptorNameAndLocation = new { InstitutionMerchantNameConsumerName = merchant, Country = "FR" } }
            });
        }

        /// <summary>
        /// The JObject copy constructor clones the payment, so the caller's payment stays unchanged
        /// and can still be posted or reused.
        /// </summary>
        static JObject Reversal(JObject payment, long? remainingCents = null)
        {
            JObject reversal = new JObject(payment);
            reversal["MessageType"] = "0400";
            // The cast makes the first operand a string, so the JTokens that follow join as their
            // text. Trace 100005 gives "0100100005" + "1210" + "120000" followed by the fixed
            // zeros.
            reversal["OriginalDataElements"] = (string)payment["MessageType"] + payment["SystemTraceAuditNumber"] + payment["TransactionDate"] + payment["TransactionTime"] + "0000000000000000000000";
            // For a partial reversal, both replacement fields carry the remaining amount in the
            // same 12-digit form; a full reversal leaves them out.
            if (remainingCents != null)
                reversal["ReplacementAmountTransaction"] = reversal["ReplacementAmountSettlement"] = remainingCents.Value.ToString().PadLeft(12, '0');
            return reversal;
        }

        /// <summary>
        /// Reads the balance of merchant 900, the account these tests treat as the processor's.
        /// </summary>
        static decimal ProcessorBalance()
        {
            return Db.Decimal("select WS_CrBalance - WS_DrBalance from Merchant_Balance where MerchantID = 900");
        }

        [Fact]
        public void ApprovedPaymentDebitsTheHolderCreditsTheProcessorAndChargesTheFee()
        {
            decimal before = Db.UserBalance(1), processor = ProcessorBalance();
            JObject response = Api.Post("PushTransaction", Payment(2000));
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(1, (int)response["FlagCode"]);
            // The transaction id comes back as a string and keys the row lookups below.
            long tranSimID = long.Parse((string)response["Data"]["TranSimIDFull"]);
            Assert.Equal(20m, Db.Decimal("select DrAmount from Transactions where TranSimID = @p0 and Type = 'C_WalletToMerchantPOS' and Status = 'APPROVED'", tranSimID));
            Assert.Equal(0.50m, Db.Decimal("select DrAmount from Transactions where TranSimID = @p0 and Type = 'Fee'", tranSimID));
            // 2000 cents is 20.00, so the holder loses 20.50 (payment plus 0.50 fee) while the
            // processor gains only the 20.00.
            Assert.Equal(before - 20.50m, Db.UserBalance(1));
            Assert.Equal(processor + 20m, ProcessorBalance());
        }

        [Fact]
        public void FullReversalBooksThePaymentAndItsFeeBack()
        {
            JObject payment = Payment(1500);
            decimal before = Db.UserBalance(1), processor = ProcessorBalance();
            Api.Post("PushTransaction", payment);
            JObject response = Api.Post("ReverseTransaction", Reversal(payment));
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(5, (int)response["FlagCode"]);
            // Both balances must return exactly to their earlier values, which means the fee is
            // booked back as well.
            Assert.Equal(before, Db.UserBalance(1));
            Assert.Equal(processor, ProcessorBalance());
        }

        [Fact]
        public void PartialReversalBooksBackWhatWasNotSpent()
        {
            JObject payment = Payment(3000);
            Api.Post("PushTransaction", payment);
            decimal afterPayment = Db.UserBalance(1);
            JObject response = Api.Post("ReverseTransaction", Reversal(payment, 1000));
            Assert.Equal(5, (int)response["FlagCode"]);
            long tranSimID = long.Parse((string)response["Data"]["TranSimIDFull"]);
            // 3000 cents paid with 1000 remaining, so 30.00 − 10.00 = 20.00 is reversed.
            Assert.Equal(20m, Db.Decimal("select DrAmount from Transactions where TranSimID = @p0 and Type = 'C_WalletToMerchantPOS' and Status = 'REVERSED'", tranSimID));
            // The holder gets back the 20.00 unspent plus the whole 0.50 fee, not a share of it.
            Assert.Equal(afterPayment + 20m + 0.50m, Db.UserBalance(1));
        }

        [Fact]
        public void ReversalIsRefusedOnceItsTimeFrameInMinutesHasPassed()
        {
            JObject payment = Payment(1100);
            Api.Post("PushTransaction", payment);
            JObject reversal = Reversal(payment);
            // The TimeStamp below is used only with this flag set; it is written in
            // yyyyMMddHHmmssfff form.
            reversal["isSentTimeStamp"] = true;
            reversal["TimeStamp"] = DateTime.Now.AddMinutes(40).ToString("yyyyMMddHHmmssfff");
            Assert.Equal(236, (int)Api.Post("ReverseTransaction", reversal)["FlagCode"]);
            // The same reversal is sent again after the refusal, so the refused attempt must leave
            // it still reversible.
            reversal["TimeStamp"] = DateTime.Now.AddMinutes(5).ToString("yyyyMMddHHmmssfff");
            Assert.Equal(5, (int)Api.Post("ReverseTransaction", reversal)["FlagCode"]);
        }

        [Fact]
        public void ReversalThatCannotDebitTheMerchantIsRolledBack()
        {
            // Payment 509 of Alice went to merchant 98, which has no balance row.
            JObject payment = Payment(1000);
            // Trace 999999 makes OriginalDataElements point at a payment seeded in the test data
            // rather than one posted here.
            payment["SystemTraceAuditNumber"] = "999999";
            payment["RetrievalReferenceNo"] = "RRN000999999";
            decimal before = Db.UserBalance(1);
            Assert.Equal(1, (int)Api.Post("ReverseTransaction", Reversal(payment))["GlobalCode"]);
            Assert.Equal(before, Db.UserBalance(1));
            // The response's failure code alone is not enough: no REVERSED row may remain and the
            // balance must be unchanged, so the whole reversal must have been undone.
            Assert.Equal(0, Db.Scalar("select count(*) from Transactions where TranSimID = 261201100000000509 and Status = 'REVERSED'"));
            string log = Path.Combine(StandIns.Folder, "logs", "velvoVel_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Log lines are pipe-separated fields; the check wants the route, the ROLLBACK marker
            // and a trailing TranSimID field.
            Assert.Contains(File.ReadAllLines(log), l => l.Contains("| ReverseTransaction | ROLLBACK |") && l.EndsWith("| TranSimID | 261201100000000509"));
        }

        [Fact]
        public void AnOldAppVersionKeepsTheOldCardRules()
        {
            // Henry's app 4.4.0 is older than 4.30.27 and 4.20.55: his limit applies only once turned on, and POS
            // payments follow the local and international switches (local ones are off; one without a location is not local).
            Assert.Equal(1, (int)Api.Post("PushTransaction", Payment(2000, pan: "4111110000000128", acctNo: "10008"))["FlagCode"]);
            Assert.Equal(1, (int)Api.Post("PushTransaction", Payment(500, pan: "4111110000000128", acctNo: "10008"))["FlagCode"]);
            JObject noLocation = Payment(300, pan: "4111110000000128", acctNo: "10008");
            // Replaces the whole location object with JSON null, not just one of its fields.
            noLocation["MerchantDetails"]["CardAcceptorNameAndLocation"] = null;
            JObject response = Api.Post("PushTransaction", noLocation);
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(1, (int)response["FlagCode"]);
        }

        [Fact]
        public void MiniStatementListsThePayments()
        {
            Api.Post("PushTransaction", Payment(1234));
            JObject response = Api.Get("GetMiniStatement?PAN=4111110000000011&AcctNo=10001");
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(3, (int)response["FlagCode"]);
            Assert.Equal("978", (string)response["Data"]["CurrencyCode"]);
            // "\\" in C# is one backslash, so the expected entry is today's yyMMdd date, the
            // 12-digit amount, DEBIT and POS separated by backslashes.
            Assert.Contains(DateTime.Now.ToString("yyMMdd") + "\\000000001234\\DEBIT\\POS", (string)response["Data"]["AdditionalData"]);
            string log = Path.Combine(StandIns.Folder, "logs", "velvoVel_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Last picks the newest START line for the route, which is the one this request wrote.
            // Its PAN field must show only the last four digits.
            Assert.EndsWith("| PAN | ************0011", File.ReadAllLines(log).Last(l => l.Contains("| GetMiniStatement | START |")));
        }

        [Fact]
        public void PaymentBeyondTheBalanceIsRejectedAndStored()
        {
            // Card 10005's holder, user 5, is expected to hold a 0 balance, so even 5.00 exceeds
            // it.
            JObject response = Api.Post("PushTransaction", Payment(500, pan: "4111110000000078", acctNo: "10005"));
            Assert.Equal(1, (int)response["GlobalCode"]);
            Assert.Equal(31, (int)response["FlagCode"]);
            // The refused payment must still be stored, as a REJECTED row carrying the same code
            // the response gave.
            Assert.Equal(31, Db.Scalar("select ErrCode from Transactions where SenderID = 5 and Status = 'REJECTED' and DrAmount = 5"));
            Assert.Equal(0m, Db.UserBalance(5));
        }

        [Fact]
        public void PaymentToAMerchantTheCardBlacklistedIsRejected()
        {
            decimal before = Db.UserBalance(1);
            // The merchant category and name are set so that the seeded rows blacklist this
            // merchant for card 1.
            JObject response = Api.Post("PushTransaction", Payment(700, mcc: "5999", merchant: "Bad Shop"));
            Assert.Equal(232, (int)response["FlagCode"]);
            Assert.Equal("UserMerchantBlacklisted", Db.Scalar("select ErrDesc from Transactions where SenderID = 1 and Status = 'REJECTED' and ErrCode = 232"));
            Assert.Equal(before, Db.UserBalance(1));
        }

        [Fact]
        public void PaymentsAreRefusedForAPendingCardOrAnUnknownCurrency()
        {
            Assert.Equal(152, (int)Api.Post("PushTransaction", Payment(500, pan: "4111110000000094", acctNo: "10006"))["FlagCode"]);
            // "999" is used as a currency code the site does not know.
            Assert.Equal(6, (int)Api.Post("PushTransaction", Payment(500, currency: "999"))["FlagCode"]);
        }

        [Fact]
        public void ReversalOfAnUnknownTransactionIsNoReversal()
        {
            // The reversed payment was never posted, yet the answer is still GlobalCode 0, with
            // FlagCode 4 in place of 5.
            JObject response = Api.Post("ReverseTransaction", Reversal(Payment(900)));
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(4, (int)response["FlagCode"]);
        }

        [Fact]
        public void CashWithdrawalAlertsOperationsByMail()
        {
            string pickup = Path.Combine(StandIns.Folder, "mail");
            // Mail files are counted before the request, so the check below holds whatever earlier
            // tests left in the folder.
            int mails = Directory.Exists(pickup) ? Directory.GetFiles(pickup).Length : 0;
            JObject response = Api.Post("PushTransaction", Payment(2500, type: "C_WalletToCashATM"));
            Assert.Equal(1, (int)response["FlagCode"]);
            // The file with the newest write time is taken as the mail this withdrawal produced.
            string mail = File.ReadAllText(Directory.GetFiles(pickup).OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Equal(mails + 1, Directory.GetFiles(pickup).Length);
            Assert.Contains("operations@velvovel.local", mail);
            Assert.Contains("C_WalletToCashATM", mail);
        }

        [Fact]
        public void TransactionRoutesRefuseAMissingSessionOrAMissingField()
        {
            // Passing null as the session omits the header; each route answers with its own code
            // for that case.
            Assert.Equal(2, (int)Api.Post("PushTransaction", Payment(100), null)["FlagCode"]);
            Assert.Equal(21, (int)Api.Post("ReverseTransaction", Reversal(Payment(100)), null)["FlagCode"]);
            Assert.Equal(15, (int)Api.Get("GetMiniStatement?PAN=4111110000000011&AcctNo=10001", null)["FlagCode"]);
            Assert.Equal(10, (int)Api.Get("GetUserBalance?PAN=4111110000000011&AcctNo=10001", null)["FlagCode"]);
            JObject noCard = Payment(100);
            noCard.Remove("CardNumber");
            Assert.Equal(3, (int)Api.Post("PushTransaction", noCard)["FlagCode"]);
            // The same payment message without CardNumber is posted to the reversal route as well,
            // which answers 22.
            Assert.Equal(22, (int)Api.Post("ReverseTransaction", noCard)["FlagCode"]);
        }
    }
}
