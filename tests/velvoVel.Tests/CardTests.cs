/*
 * Exercises the card routes end to end. Each test calls the API through Api, then checks the
 * reply's GlobalCode and FlagCode, the rows the route left in the database through Db, and, for
 * status changes, the lines written to the card files. The tests share one seeded database, so
 * each one works on its own user or, for the merchant blacklist, on its own MCC. In these
 * assertions GlobalCode is 0 for an accepted request and 1 for a refused one.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using velvoVel.Common;
using velvoVel.Models;
using velvoVel.Repositories;
using Xunit;

namespace velvoVel.Tests
{
    /// <summary>
    /// The StandIns collection keeps xUnit from running these tests in parallel with the other
    /// classes of that collection.
    /// </summary>
    [Collection("StandIns")]
    public class CardTests
    {
        static string CardStatusOf(int cardID)
        {
            return (string)Db.Scalar("select Status from User_Cards where CardID = @p0", cardID);
        }

        /// <summary>
        /// Scans every file of the csfiles folder and keeps the lines whose second
        /// semicolon-separated field is the card ID, e.g. "CSC10002;201;SKVICRD1;Block" for card
        /// 201.
        /// </summary>
        static string[] CSFileLines(string cardID)
        {
            return Directory.GetFiles(Path.Combine(StandIns.Folder, "csfiles")).SelectMany(File.ReadAllLines).Where(l => l.Split(';')[1] == cardID).ToArray();
        }

        [Fact]
        public void ActivatingThePendingPhysicalCardWithItsCvcBlocksTheVirtualOne()
        {
            // CardStatus 0 with a CVC asks for activation. The CVC is checked through the
            // user_cards_cvcvalidation row of account 10002, which the CardProcessor program sets
            // to Approved when the CVC matches its cards file.
            JObject response = Api.Post("UpdateCardStatus", new { UserID = 2, CardStatus = 0, CVC = "123" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(6, (int)response["FlagCode"]);
            Assert.Equal("8472", (string)response["Passcode"]);
            Assert.Equal("0037", (string)response["Last4Digits"]);
            // Activating the pending physical card blocks the virtual one. Card 201 becomes
            // Blocked and 202 Active, and each change is written as one card-file line with the
            // account, the card, a third field that differs between the two cards, and the action.
            Assert.Equal("Blocked", CardStatusOf(201));
            Assert.Equal("Active", CardStatusOf(202));
            Assert.Equal("Approved", Db.Scalar("select Status from user_cards_cvcvalidation where AcctNo = 10002"));
            Assert.Equal(new[] { "CSC10002;201;SKVICRD1;Block" }, CSFileLines("201"));
            Assert.Equal(new[] { "CSC10002;202;SKPHCRD1;Activate" }, CSFileLines("202"));
        }

        [Fact]
        public void ActivationWithAWrongCvcIsRejected()
        {
            // A CVC that does not match makes the CardProcessor program reject the row. The route
            // answers flag 84 and leaves card 602 Pending.
            JObject response = Api.Post("UpdateCardStatus", new { UserID = 6, CardStatus = 0, CVC = "000" });
            Assert.Equal(1, (int)response["GlobalCode"]);
            Assert.Equal(84, (int)response["FlagCode"]);
            Assert.Equal("Pending", CardStatusOf(602));
        }

        [Fact]
        public void BlockingTheOnlyCardBlocksIt()
        {
            // Blocking (CardStatus 1) is sent with an empty CVC and writes exactly one Block line
            // for card 401.
            JObject response = Api.Post("UpdateCardStatus", new { UserID = 4, CardStatus = 1, CVC = "" });
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(6, (int)response["FlagCode"]);
            Assert.Equal("Blocked", CardStatusOf(401));
            Assert.Equal(new[] { "CSC10004;401;SKVICRD1;Block" }, CSFileLines("401"));
        }

        [Fact]
        public void ResetPinIsRequestedOnceInItsWaitingWindow()
        {
            // CardStatus 2 requests a PIN reset. Any of three success flags is accepted, and a
            // Requested row is left for card 702.
            JObject first = Api.Post("UpdateCardStatus", new { UserID = 7, CardStatus = 2, CVC = "" });
            Assert.Equal(0, (int)first["GlobalCode"]);
            Assert.Contains((int)first["FlagCode"], new[] { 11, 32, 33 });
            Assert.Equal("Requested", Db.Scalar("select Status from User_Cards_Requests where UserID = 7 and Event = 'ResetPIN' and CardID = 702"));
            // While that Requested row is within its waiting window, a repeat request is refused
            // with flag 155.
            JObject second = Api.Post("UpdateCardStatus", new { UserID = 7, CardStatus = 2, CVC = "" });
            Assert.Equal(1, (int)second["GlobalCode"]);
            Assert.Equal(155, (int)second["FlagCode"]);
        }

        [Fact]
        public void ForgotPinWaitsForTheOnlyCheckTimeOfADay()
        {
            // Monday 14 December 2026 at 07:00, with a single check at 08:00: the 2 hours of ExpectedWaitingTimeForPINSMS and 1.
            CardEvents_Schedule monday = Global.getInstance().cardEvents_Schedules.Find(s => s.Day == "MONDAY");
            // The schedule list in Global is changed in place and is read by other tests, so
            // Monday's second check time is saved here and restored in finally.
            string secondCheck = monday.Journee2;
            monday.Journee2 = "";
            try
            {
                Assert.Equal("3", new CardRepository().calculateExpectedWaitingHoursOfForgotPIN(new DateTime(2026, 12, 14, 7, 0, 0)));
            }
            finally
            {
                monday.Journee2 = secondCheck;
            }
        }

        [Fact]
        public void CardEligibilityFollowsTheBalanceAgainstTheCardHeldAmount()
        {
            // User 1 passes the balance check against the card held amount with flag 25, while
            // user 5 is refused with 144.
            JObject eligible = Api.Post("CheckCardEligibility", new { UserID = "1", SupplementaryID = "0" });
            Assert.Equal(0, (int)eligible["GlobalCode"]);
            Assert.Equal(25, (int)eligible["FlagCode"]);
            JObject noFunds = Api.Post("CheckCardEligibility", new { UserID = "5", SupplementaryID = "0" });
            Assert.Equal(1, (int)noFunds["GlobalCode"]);
            Assert.Equal(144, (int)noFunds["FlagCode"]);
        }

        static long PayAt(string mcc, string merchant)
        {
            // The payment amount is in minor units, so 300 is 3.00, as 725 shows up as 7.25 in
            // NotificationTests. The new transaction's TranSimIDFull is read from Data as text and
            // parsed.
            return long.Parse((string)Api.Post("PushTransaction", TransactionTests.Payment(300, mcc: mcc, merchant: merchant))["Data"]["TranSimIDFull"]);
        }

        [Fact]
        public void MerchantOfACardTransactionIsBlacklistedThenRemoved()
        {
            // With isBlackListed "false" the route takes the card, MCC and merchant from the
            // transaction and adds an Active row for card 101.
            long tranSimID = PayAt("5462", "Bakery Paul");
            JObject added = Api.Post("BlackListMerchant", new { TranSimID = tranSimID, isBlackListed = "false" });
            Assert.Equal(0, (int)added["GlobalCode"]);
            Assert.Equal((int)ErrorCodes.MERCHANT_BLACKLIST_SUCCESS, (int)added["FlagCode"]);
            Assert.Equal("Active", Db.Scalar("select Status from User_Cards_MerchantBlacklist where CardID = 101 and MCC = 5462 and MerchantName = 'Bakery Paul'"));

            // With isBlackListed "true" and TranSimID 0, the user, MCC and merchant are named
            // directly, and the row is set Inactive rather than deleted.
            JObject removed = Api.Post("BlackListMerchant", new { TranSimID = 0, isBlackListed = "true", UserID = 1, MCC = 5462, MerchantName = "Bakery Paul" });
            Assert.Equal(0, (int)removed["GlobalCode"]);
            Assert.Equal((int)ErrorCodes.MERCHANT_BLACKLIST_DELETED, (int)removed["FlagCode"]);
            Assert.Equal("Inactive", Db.Scalar("select Status from User_Cards_MerchantBlacklist where CardID = 101 and MCC = 5462 and MerchantName = 'Bakery Paul'"));
        }

        [Fact]
        public void MerchantAlreadyBlacklistedIsADuplicate()
        {
            // This test uses MCC 5732, not the 5462 of the test above, so the two tests on card
            // 101 never meet on the same row.
            long tranSimID = PayAt("5732", "Tech Store");
            Api.Post("BlackListMerchant", new { TranSimID = tranSimID, isBlackListed = "false" });
            // Blacklisting the same transaction twice is refused as a duplicate and leaves exactly
            // one row.
            JObject again = Api.Post("BlackListMerchant", new { TranSimID = tranSimID, isBlackListed = "false" });
            Assert.Equal(1, (int)again["GlobalCode"]);
            Assert.Equal((int)ErrorCodes.MERCHANT_BLACKLIST_DUPLICATE_ENTRY, (int)again["FlagCode"]);
            Assert.Equal(1, Db.Scalar("select count(*) from User_Cards_MerchantBlacklist where CardID = 101 and MCC = 5732"));
        }

        [Fact]
        public void CardRoutesRefuseBadInput()
        {
            // A null third argument posts without a session; the string "null" posts a JSON null
            // body. Each case checks the route's own refusal flag.
            Assert.Equal((int)ErrorCodes.SESSION_NULL, (int)Api.Post("UpdateCardStatus", new { UserID = 2, CardStatus = 1 }, null)["FlagCode"]);
            Assert.Equal((int)ErrorCodes.INVALID_CARD_STATUS, (int)Api.Post("UpdateCardStatus", new { UserID = 2, CardStatus = 99 })["FlagCode"]);
            Assert.Equal((int)ErrorCodes.INVALID_CARD_ELIGIBILITY_PARAM, (int)Api.Post("CheckCardEligibility", new { UserID = "1", SupplementaryID = "x" })["FlagCode"]);
            Assert.Equal((int)ErrorCodes.INVALID_CARD_ELIGIBILITY_PARAM, (int)Api.Post("CheckCardEligibility", new { UserID = "x", SupplementaryID = "0" })["FlagCode"]);
            Assert.Equal((int)ErrorCodes.CARD_ELIGIBILITY_REQ_NULL, (int)Api.Post("CheckCardEligibility", "null")["FlagCode"]);
            Assert.Equal((int)ErrorCodes.REQ_NULL, (int)Api.Post("UpdateCardStatus", "null")["FlagCode"]);
            Assert.Equal((int)ErrorCodes.INVALID_ISBLACKLIST_PARAM, (int)Api.Post("BlackListMerchant", new { isBlackListed = "x" })["FlagCode"]);
        }
    }
}
