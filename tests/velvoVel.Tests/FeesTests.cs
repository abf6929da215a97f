/*
 * Exercises the fee routes against the seeded transactions, whose TranSimIDs end in the tranID the
 * routes are given. Tests read the user's and the Fees account's balances before a call and
 * compare them afterwards, so each booking is checked on both sides whatever earlier tests did to
 * the shared database. Flags tell the cases apart: 12 for a sender fee, 13 for a merchant fee, 16
 * for charging options, 19 for a reversal, 150 and 151 for partial failures.
 */
using Newtonsoft.Json.Linq;
using velvoVel.Common;
using Xunit;

namespace velvoVel.Tests
{
    [Collection("StandIns")]
    public class FeesTests
    {
        /// <summary>
        /// Reads the balance of the system account described as 'Fees', which receives each fee a
        /// user pays.
        /// </summary>
        static decimal FeesAccountBalance()
        {
            return Db.Decimal("select Balance from SysAccounts where Description = 'Fees'");
        }

        [Fact]
        public void GetFeeReturnsTheScheduleOfACardPaymentType()
        {
            // C_WalletToCashATM has exactly one schedule entry, 1% plus a flat 2, charged to the
            // sender, and is answered with flag 8.
            JObject response = Api.Get("GetFee?tranId=0&type=C_WalletToCashATM&receiverID=900&Amount=100&DrAmount=100&CrAmount=100");
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(8, (int)response["FlagCode"]);
            JToken fee = Assert.Single(response["Data"]);
            Assert.Equal(1m, (decimal)fee["PercentageFee"]);
            Assert.Equal(2m, (decimal)fee["FlatFee"]);
            Assert.Equal("SENDER", (string)fee["Operation"]["OperationType"]);
        }

        [Fact]
        public void GetFeeAnswersNoFeeForATypeWithoutSchedule()
        {
            // A type without a schedule is still a success, with flag 7.
            JObject response = Api.Get("GetFee?tranId=0&type=C_MoneySend&receiverID=900&Amount=100&DrAmount=100&CrAmount=100");
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(7, (int)response["FlagCode"]);
        }

        [Fact]
        public void PushFeeBooksTheSenderFeeFromTheUserToTheFeesAccount()
        {
            // Balances are read before the call: user 4 loses 0.50, the Fees account gains the
            // same 0.50, and one APPROVED Fee row records it.
            decimal user = Db.UserBalance(4), fees = FeesAccountBalance();
            JObject response = Api.Post("PushFee", new { tranID = 501, doGetFee = "true" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(12, (int)response["FlagCode"]);
            Assert.Equal(0.50m, Db.Decimal("select DrAmount from Transactions where TranSimID = 261201100000000501 and Type = 'Fee' and Status = 'APPROVED'"));
            Assert.Equal(user - 0.50m, Db.UserBalance(4));
            Assert.Equal(fees + 0.50m, FeesAccountBalance());
        }

        [Fact]
        public void AZeroSenderFeeIsASuccessWithNothingBooked()
        {
            // Transaction 510 carries a zero sender fee. The route succeeds with flag 81 and books
            // no Fee row at all.
            JObject response = Api.Post("PushFee", new { tranID = 510, doGetFee = "true" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(81, (int)response["FlagCode"]);
            Assert.Equal(0, Db.Scalar("select count(*) from Transactions where TranSimID = 261201100000000510 and Type = 'Fee'"));
        }

        [Fact]
        public void ReverseFeeBooksTheFeesOfATransactionBack()
        {
            // The fee of 502 is booked first so there is something to reverse. Balances are read
            // only after that, so the checks see the reversal alone: 0.50 back to user 4 and the
            // row marked REVERSED.
            Api.Post("PushFee", new { tranID = 502, doGetFee = "true" });
            decimal user = Db.UserBalance(4), fees = FeesAccountBalance();
            JObject response = Api.Post("ReverseFee", new { transimId = 261201100000000502, UserID = 0, isFeeCard = "false" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(19, (int)response["FlagCode"]);
            Assert.Equal(1, Db.Scalar("select count(*) from Transactions where TranSimID = 261201100000000502 and Type = 'Fee' and Status = 'REVERSED'"));
            Assert.Equal(user + 0.50m, Db.UserBalance(4));
            Assert.Equal(fees - 0.50m, FeesAccountBalance());
        }

        [Fact]
        public void PushSpecificFeeChargesTheCardHeldAmountForACard()
        {
            decimal user = Db.UserBalance(4), fees = FeesAccountBalance();
            // A FeeCard equals CardHeldAmount, read from Global at run time, so the test holds
            // whatever that setting is.
            JObject response = Api.Post("PushSpecificFee", new { SenderID = 4, Type = "FeeCard", SupplementaryID = "0" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(20, (int)response["FlagCode"]);
            decimal cardFee = Global.getInstance().CardHeldAmount;
            Assert.Equal(cardFee, Db.Decimal("select DrAmount from Transactions where SenderID = 4 and Type = 'FeeCard' and Status = 'APPROVED'"));
            Assert.Equal(user - cardFee, Db.UserBalance(4));
            Assert.Equal(fees + cardFee, FeesAccountBalance());
        }

        [Fact]
        public void MerchantFeeIsChargedToTheMerchantAfterItsCommission()
        {
            decimal merchant = Db.Decimal("select WS_DrBalance from Merchant_Balance where MerchantID = 950");
            JObject response = Api.Post("PushFee", new { tranID = 503, doGetFee = "true" });
            Assert.Equal(13, (int)response["FlagCode"]);
            // (50.00 credited - 1.00 static commission) * 2% + 0.10
            Assert.Equal(1.08m, Db.Decimal("select DrAmount from Transactions where TranSimID = 261201100000000503 and Type = 'FeeMerchant'"));
            // The merchant's WS_DrBalance grows by the fee, since it is a debit balance.
            Assert.Equal(merchant + 1.08m, Db.Decimal("select WS_DrBalance from Merchant_Balance where MerchantID = 950"));
        }

        [Fact]
        public void ChargingOptionsChargeTheReceiverItsPercentage()
        {
            // With doGetFee "false" the fees of the charging options are booked: two Fee rows,
            // 1.50 paid by user 4 and 2.00 by user 3.
            JObject response = Api.Post("PushFee", new { tranID = 504, doGetFee = "false" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(16, (int)response["FlagCode"]);
            Assert.Equal(1.50m, Db.Decimal("select DrAmount from Transactions where TranSimID = 261201100000000504 and Type = 'Fee' and SenderID = 4"));
            Assert.Equal(2.00m, Db.Decimal("select DrAmount from Transactions where TranSimID = 261201100000000504 and Type = 'Fee' and SenderID = 3"));
        }

        [Fact]
        public void AFeeThatFailsIsNotHiddenByALaterOneThatSucceeds()
        {
            // Sender 99 has no balance: its fee fails, the other fee of the transaction is still booked.
            JObject options = Api.Post("PushFee", new { tranID = 506, doGetFee = "false" });
            // Flag 150 reports the failed fee even though the later fee of the same transaction
            // was booked, so a success does not overwrite an earlier failure.
            Assert.Equal(1, (int)options["GlobalCode"]);
            Assert.Equal(150, (int)options["FlagCode"]);
            Assert.Equal(2.00m, Db.Decimal("select DrAmount from Transactions where TranSimID = 261201100000000506 and Type = 'Fee' and SenderID = 3"));

            // The schedule path keeps the same rule: the merchant fee of 505 is booked at 1.08
            // while the other fee fails.
            JObject schedule = Api.Post("PushFee", new { tranID = 505, doGetFee = "true" });
            Assert.Equal(1, (int)schedule["GlobalCode"]);
            Assert.Equal(150, (int)schedule["FlagCode"]);
            Assert.Equal(1.08m, Db.Decimal("select DrAmount from Transactions where TranSimID = 261201100000000505 and Type = 'FeeMerchant'"));

            // A reversal with a part that cannot be reversed answers 151, while the FeeMerchant
            // fee of 507 is still marked REVERSED.
            JObject reversal = Api.Post("ReverseFee", new { transimId = 261201100000000507, UserID = 0, isFeeCard = "false" });
            Assert.Equal(1, (int)reversal["GlobalCode"]);
            Assert.Equal(151, (int)reversal["FlagCode"]);
            Assert.Equal(1, Db.Scalar("select count(*) from Transactions where TranSimID = 261201100000000507 and Type = 'FeeMerchant' and Status = 'REVERSED'"));
        }

        [Fact]
        public void FeeRoutesRefuseAMissingSessionAndBadInput()
        {
            // Without a session each route has its own flag, 127 to 130. With a session, a missing
            // or zero ID, or an isFeeCard that is not a boolean word, gets the route's own input
            // flag.
            Assert.Equal(127, (int)Api.Get("GetFee?tranId=0", null)["FlagCode"]);
            Assert.Equal(66, (int)Api.Get("GetFee?tranId=0")["FlagCode"]);
            Assert.Equal(128, (int)Api.Post("PushFee", new { tranID = 501 }, null)["FlagCode"]);
            Assert.Equal(71, (int)Api.Post("PushFee", new { tranID = 0 })["FlagCode"]);
            Assert.Equal(129, (int)Api.Post("ReverseFee", new { isFeeCard = "false" }, null)["FlagCode"]);
            Assert.Equal(113, (int)Api.Post("ReverseFee", new { isFeeCard = "no" })["FlagCode"]);
            Assert.Equal(130, (int)Api.Post("PushSpecificFee", new { SenderID = 4 }, null)["FlagCode"]);
            Assert.Equal(123, (int)Api.Post("PushSpecificFee", new { SenderID = 0 })["FlagCode"]);
        }
    }
}
