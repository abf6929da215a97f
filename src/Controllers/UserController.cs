/*
 * Serves a card balance inquiry over HTTP GET at GetUserBalance. The action reads a Session header
 * and hands it to a UserRepository. It then looks up the user by PAN and account number and, for
 * an active card with a wallet, fetches a two-part balance string, sums the parts and returns them
 * as a fixed-layout Balance entry. Start, end and error are logged through the Global singleton,
 * with the PAN only in masked form, and each failure maps to its own FlagCode with GlobalCode 1.
 */
using Newtonsoft.Json.Linq;
using velvoVel.Common;
using velvoVel.Models;
using velvoVel.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using static velvoVel.Models.UserInbox;

namespace velvoVel.Controllers
{
    public class UserController : ApiController
    {
        /// <summary>
        /// Built once per controller instance in the constructor; each request sets its Session on
        /// it before any lookup.
        /// </summary>
        UserRepository userRepository = null;
        #region Constructors
        public UserController()
        {
            userRepository = new UserRepository();
        }
        #endregion

        #region CustomerServiceMethods
        [Route("GetUserBalance")]
        [HttpGet]
        public Response GetBalance([FromUri]string PAN, [FromUri]string AcctNo)
        {
            string session = "";
            User user = null;
            Response response = null;

            try
            {
                // User is still null here, so the START entry always records user id 0, and the
                // PAN goes through MaskPan so the full number is not logged.
                Global.getInstance().Log(session, (user != null ? user.UserID : 0), "GetBalance", "START", new string[] { "PAN", MaskPan(PAN) });

                response = new Response();

                // if has session in headers
                if (Request.Headers.Contains("Session"))
                {
                    session = Request.Headers.GetValues("Session").First();

                    // Set before GetUser and getUserBalance so both calls run with this request's
                    // session.
                    userRepository.Session = session;

                    // validate parameters
                    if (!String.IsNullOrEmpty(PAN))
                    {
                        user = userRepository.GetUser(PAN, AcctNo, true);

                        TransactionData td = new TransactionData()
                        {
                            CardNumber = PAN,
                        };

                        // validate user exists
                        if (user != null && !String.IsNullOrEmpty(user.WalletNumber) && !String.IsNullOrEmpty(user.CardStatus) && user.CardStatus.ToUpper().Equals("ACTIVE"))
                        {
                            string balance = userRepository.getUserBalance(user.UserID);

                            // The repository result must contain the !#! separator, which
                            // guarantees at least two parts after the split; otherwise the reply
                            // is FlagCode 13.
                            if (!String.IsNullOrEmpty(balance) && balance.Contains("!#!"))
                            {
                                string[] result = balance.Split(new string[] { "!#!" }, StringSplitOptions.None);
                                decimal loadBalance, registerLoad;

                                // Both parts must parse as decimals under the current culture, or
                                // the reply is FlagCode 13; any parts after the second are
                                // ignored.
                                bool isloadNumeric = decimal.TryParse(result[0], out loadBalance);
                                bool isRegisterLoadNumberic = decimal.TryParse(result[1], out registerLoad);

                                if (isloadNumeric && isRegisterLoadNumberic)
                                {
                                    // Worked example: "10.50!#!2.00" gives 10.50 and 2.00, so
                                    // 12.50 is formatted with arguments 2 and 12 and prefixed with
                                    // C.
                                    string amount = "C" + Global.getInstance().FormatAmountToISO(loadBalance + registerLoad, 2, 12);
                                    string currency = "978";
                                    string length = "20";
                                    string zero = "02";

                                    response.Message = "Success";
                                    response.FlagCode = 2;
                                    response.GlobalCode = 0;
                                    // The Balance value is the literal "20", then "02", then the
                                    // currency code, then the C-prefixed amount, so it always
                                    // starts with "2002978C".
                                    response.Data = new Dictionary<string, string>()
                                    {
                                        {"Balance", length + zero + currency + amount }
                                    };

                                    // Sent after the response is filled, so a throw here is caught
                                    // and replaces the success reply with FlagCode 9.
                                    Global.getInstance().NotifyUser(session, "GetBalance", "CardBalanceInquiry", user, null, 0, true, false, false, NotificationTypes.PersonalInformation, td, "", null, true);
                                }
                                else
                                {
                                    response.Message = "An error has occurred";
                                    response.FlagCode = 13;
                                    response.GlobalCode = 1;
                                }
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = 13;
                                response.GlobalCode = 1;
                            }
                        }
                        else
                        {
                            // A pending card triggers a PendingCard notification and FlagCode 154;
                            // a missing user, missing wallet or any other status yields FlagCode
                            // 12.
                            if (user != null && user.CardStatus.ToUpper().Equals("PENDING"))
                            {
                                Global.getInstance().NotifyUser(session, "GetBalance", "PendingCard", user, null, 48, true, false, false, NotificationTypes.Payment, td, "", null, true);

                                response.Message = "An error has occurred";
                                response.FlagCode = 154;
                                response.GlobalCode = 1;
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = 12;
                                response.GlobalCode = 1;
                            }
                        }
                    }
                    else
                    {
                        response.Message = "An error has occurred";
                        response.FlagCode = 11;
                        response.GlobalCode = 1;
                    }
                }
                else
                {
                    // Without a Session header no lookup happens and the reply is FlagCode 10; an
                    // empty PAN gives 11 instead.
                    response.Message = "An error has occurred";
                    response.FlagCode = 10;
                    response.GlobalCode = 1;
                }

                Global.getInstance().Log(session, (user != null ? user.UserID : 0), "GetBalance", "END", new string[] { "Response", Global.getInstance().serializeToJSON(response) });

                return response;
            }
            catch (Exception ex)
            {
                // Any exception drops the partly built response and returns a fresh FlagCode 9
                // reply; only the exception message is logged.
                Global.getInstance().Log(session, (user != null ? user.UserID : 0), "GetBalance", "ERROR", new string[] { "Exception Message", ex.Message });

                return new Response()
                {
                    Message = "An error has occurred",
                    FlagCode = 9,
                    GlobalCode = 1
                };
            }
        }

        /// <summary>
        /// Keeps only the last four characters visible, for example "1234567890" becomes
        /// "******7890"; null, empty or four-or-fewer-character input comes back unchanged.
        /// </summary>
        internal static string MaskPan(string pan)
        {
            if (String.IsNullOrEmpty(pan) || pan.Length <= 4)
                return pan;
            return new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);
        }

        #endregion
    }
}
