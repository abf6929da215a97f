/*
 * Checks the pushes that API calls send by reading the record file named by the PushRecordFile
 * setting. The PushService program writes one tab-separated line per push to that file: UserID,
 * token, flag and text.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace velvoVel.Tests
{
    [Collection("StandIns")]
    public class NotificationTests
    {
        /// <summary>
        /// A missing file means no push has been recorded yet, so an empty array is returned
        /// instead of throwing.
        /// </summary>
        static string[] Pushes()
        {
            string record = ConfigurationManager.AppSettings["PushRecordFile"];
            return File.Exists(record) ? File.ReadAllLines(record) : new string[0];
        }

        [Fact]
        public void BalanceInquiryPushesItsNoticeToTheHoldersDevice()
        {
            Api.Get("GetUserBalance?PAN=4111110000000011&AcctNo=10001");
            Assert.Contains("1\ttoken-alice\t0\tA balance inquiry was made with your card ending 0011.", Pushes());
        }

        [Fact]
        public void RejectedPaymentPushCarriesTheAmountAndTheMerchant()
        {
            JObject payment = TransactionTests.Payment(725, pan: "4111110000000078", acctNo: "10005", mcc: "5812", merchant: "Cafe Lumiere");
            Assert.Equal(31, (int)Api.Post("PushTransaction", payment)["FlagCode"]);
            Assert.Contains("5\ttoken-eve\t16\tYour card payment of 7.25 EUR at Cafe Lumiere (France) was declined: insufficient funds.", Pushes());
        }

        [Fact]
        public void MissingTemplateSendsNothingAndTheJobStillAnswers()
        {
            // Account 10003 has no template for its notice. The balance inquiry still answers flag
            // 2, and no line for its token is written.
            JObject response = Api.Get("GetUserBalance?PAN=4111110000000052&AcctNo=10003");
            Assert.Equal(2, (int)response["FlagCode"]);
            Assert.DoesNotContain(Pushes(), line => line.Contains("token-carol"));
        }
    }
}
