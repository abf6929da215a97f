/*
 * Checks the balance and mini-statement inquiries: a known card's balance must match the database,
 * and an unknown card number must be refused by both routes.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace velvoVel.Tests
{
    [Collection("StandIns")]
    public class UserTests
    {
        [Fact]
        public void BalanceInquiryAnswersTheStoredBalanceInIsoForm()
        {
            JObject response = Api.Get("GetUserBalance?PAN=4111110000000011&AcctNo=10001");
            Assert.Equal(0, (int)response["GlobalCode"]);
            Assert.Equal(2, (int)response["FlagCode"]);
            decimal balance = Db.Decimal("select WS_CrBalance - WS_DrBalance from User_Balance where UserID = 1");
            // The expected value is the fixed prefix followed by the stored balance in minor
            // units, padded to 12 digits; 123.45 gives "000000012345". The long cast drops any
            // fraction of a cent.
            Assert.Equal("2002978C" + ((long)(balance * 100)).ToString().PadLeft(12, '0'), (string)response["Data"]["Balance"]);
        }

        [Fact]
        public void InquiriesOfAnUnknownCardAnswerThatNoActiveCardIsFound()
        {
            // The two routes answer an unknown card with different codes, 12 and 17.
            Assert.Equal(12, (int)Api.Get("GetUserBalance?PAN=4111119999999999&AcctNo=10001")["FlagCode"]);
            Assert.Equal(17, (int)Api.Get("GetMiniStatement?PAN=4111119999999999&AcctNo=10001")["FlagCode"]);
        }
    }
}
