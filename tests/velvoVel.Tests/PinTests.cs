/*
 * Tests the UpdateCardPin route, which receives both PINs encrypted with the app's AES key,
 * against the CardProcessor program, which holds each card's PIN and answers a change with 00 or
 * 55. Some tests change the schedule shared in Global and restore it in finally.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using velvoVel.Common;
using velvoVel.Models;
using Xunit;

namespace velvoVel.Tests
{
    [Collection("StandIns")]
    public class PinTests
    {
        /// <summary>A PIN as the mobile app sends it.</summary>
        static string Pin(string pin)
        {
            return new AESEncDecryption().AesEncryptString(pin, Global.getInstance().PIN_ENCRYPTION_KEY);
        }

        static JObject ChangePin(int userID, string currentPin, string newPin, string appVersion = "4.30.30")
        {
            // The null third argument posts without a session, and the route still succeeds. The
            // default AppVersion 4.30.30 is above 4.30.22, so the listener step is skipped.
            return Api.Post("UpdateCardPin", new { UserID = userID, currentPin = Pin(currentPin), newPin = Pin(newPin), AppVersion = appVersion }, null);
        }

        [Fact]
        public void PinIsChangedAtTheProcessorOnceInItsWindow()
        {
            JObject changed = ChangePin(3, "1234", "9876");
            Assert.Equal(10, (int)changed["FlagCode"]);
            Assert.Equal(0, (int)changed["GlobalCode"]);
            // The change is stored with the encrypted old and new PINs, so it can be found by the
            // old one.
            Assert.Equal(Pin("9876"), Db.Scalar("select NewPIN from User_CardPIN where UserID = 3 and OldPin = @p0", Pin("1234")));

            JObject again = ChangePin(3, "9876", "5555");
            // A second change within the same window is refused with REQUEST_VALUE_TRUE_ALREADY.
            Assert.Equal((int)ErrorCodes.REQUEST_VALUE_TRUE_ALREADY, (int)again["FlagCode"]);

            // Once the change is out of its window, the processor refuses the old PIN: it holds the new one.
            Db.Scalar("update User_CardPIN set DateCreated = '000101000000' where UserID = 3");
            // With the first change backdated, the old PIN 1234 reaches the processor, which
            // answers 55 because it now holds 9876; the route reports that as 97.
            JObject oldPin = ChangePin(3, "1234", "5555");
            Assert.Equal(1, (int)oldPin["GlobalCode"]);
            Assert.Equal(97, (int)oldPin["FlagCode"]);
        }

        [Fact]
        public void PinChangeIsRefusedOutsideTheDaysWindow()
        {
            List<CardEvents_Schedule> schedules = Global.getInstance().cardEvents_Schedules;
            // Each window is saved as "start-end" text so it can be restored; splitting on '-'
            // gives the two times back.
            List<string> windows = schedules.ConvertAll(s => s.ChangePINStarting + "-" + s.ChangePINEnding);
            try
            {
                // A window from 00:00 to 00:00 leaves no time open on any day.
                schedules.ForEach(s => { s.ChangePINStarting = "00:00"; s.ChangePINEnding = "00:00"; });
                Assert.Equal((int)ErrorCodes.CHANGE_PIN_SCHEDULE_ENDED, (int)ChangePin(7, "1111", "2222")["FlagCode"]);
            }
            finally
            {
                for (int i = 0; i < schedules.Count; i++)
                {
                    schedules[i].ChangePINStarting = windows[i].Split('-')[0];
                    schedules[i].ChangePINEnding = windows[i].Split('-')[1];
                }
            }
        }

        [Fact]
        public void OldAppVersionsFirstWakeTheListener()
        {
            // An app version below 4.30.22 first logs one User_Cards_ChangePINRequest row and
            // answers CHANGE_PIN_OBDX_LISTENER_OFF.
            Assert.Equal((int)ErrorCodes.CHANGE_PIN_OBDX_LISTENER_OFF, (int)ChangePin(1, "1111", "2222", "4.20.00")["FlagCode"]);
            Assert.Equal(1, Db.Scalar("select count(*) from User_Cards_ChangePINRequest where UserID = 1"));
            // Versions are compared part by part: 4.5.0 is older than 4.30.22.
            Assert.Equal((int)ErrorCodes.CHANGE_PIN_OBDX_LISTENER_OFF, (int)ChangePin(4, "1111", "2222", "4.5.0")["FlagCode"]);
        }

        [Fact]
        public void PinChangeNeedsItsFields()
        {
            // A request without newPin is refused with MISSING_REQ_FIELD.
            Assert.Equal((int)ErrorCodes.MISSING_REQ_FIELD, (int)Api.Post("UpdateCardPin", new { UserID = 3, currentPin = Pin("1234") }, null)["FlagCode"]);
        }
    }
}
