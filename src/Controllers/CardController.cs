/*
 * Exposes four HTTP POST endpoints for card work: changing a card's status, checking card
 * eligibility, changing a card PIN, and adding or removing a merchant on a card's blacklist. Each
 * endpoint validates its request body, calls CardRepository for every database or back-end step,
 * and turns each failure branch into a Response carrying a message, a FlagCode and GlobalCode
 * ERROR. Repository steps that answer with strings such as "YES", "NO", "TRUE" or "ERROR" are
 * compared explicitly, and anything unexpected gets its own error code. START, END and ERROR
 * entries go through the Global singleton's Log. Any exception is caught and returned as a
 * Response with an endpoint-specific exception code.
 */
using velvoVel.Common;
using velvoVel.Models;
using velvoVel.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.SqlClient;
using System.Dynamic;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Transactions;

namespace velvoVel.Controllers
{
    public class CardController : ApiController
    {
        /// <summary>
        /// Created in the constructor, so each controller instance has its own repository.
        /// UpdateCardStatus and UpdateCardPin set its Session property before they call it.
        /// </summary>
        private CardRepository cardRepository;

        public CardController()
        {
            cardRepository = new CardRepository();
        }

        /// <summary>
        /// Needs a "Session" header. Passes the user's pending and active cards, the requested
        /// status and the CVC to processCard, and returns that call's Response unchanged when it is
        /// not null.
        /// </summary>
        [Route("UpdateCardStatus")]
        [HttpPost]
        public Response UpdateCardStatus(CardUpdateRequest cardRequest)
        {
            string Session = "";
            List<UserCard> userCards = new List<UserCard>();
            Response response = null;
            try
            {
                response = new Response();
                // Only the header's presence is checked here. A missing header skips both log
                // entries and returns SESSION_NULL, while a present but empty value leaves Session
                // as "".
                if (Request.Headers.Contains("Session"))
                {
                    if (!String.IsNullOrEmpty(Request.Headers.GetValues("Session").First()))
                        Session = Request.Headers.GetValues("Session").First();
                    //Log Details
                    Global.getInstance().Log(Session, cardRequest != null ? cardRequest.UserID : 0, "UpdateCardStatus", "START", new String[] { "CardStatus", cardRequest == null ? "" : (cardRequest.CardStatus == 0 ? "I have received my card" : (cardRequest.CardStatus == 1 ? "Blocked" : "ResetPIN")) });
                    // The START log above labels status 0 as received, 1 as blocked and any other
                    // value as ResetPIN. The branches below check status against the CardStatus
                    // enum instead.
                    if (cardRequest != null)
                    {
                        // A null CVC becomes "" so processCard never receives null for it.
                        cardRequest.CVC = (String.IsNullOrEmpty(cardRequest.CVC) ? "" : cardRequest.CVC);
                        // Set before any repository call so the repository has the caller's
                        // session for this request.
                        cardRepository.Session = Session;
                        // Only PENDING, BLOCK and BLOCKING pass. Any other status value returns
                        // INVALID_CARD_STATUS without touching the repository.
                        if (cardRequest.CardStatus == (int)CardStatus.PENDING || cardRequest.CardStatus == (int)CardStatus.BLOCK || cardRequest.CardStatus == (int)CardStatus.BLOCKING)
                        {
                            // A UserID of zero or below is rejected before any lookup.
                            if (cardRequest.UserID > 0)
                            {
                                // A null list counts as a lookup failure
                                // (ERROR_GETTING_USER_CARDS). An empty list is not treated
                                // specially and still goes to processCard.
                                userCards = cardRepository.getCardsPendingAndActive(cardRequest.UserID);
                                if (userCards != null)
                                {
                                    response = cardRepository.processCard(cardRequest.UserID, userCards, cardRequest.CardStatus, cardRequest.CVC);
                                    // The repository signals failure with null, which becomes
                                    // ERROR_DB here.
                                    if (response == null)
                                    {
                                        response = new Response();
                                        response.Message = "An error has occurred";
                                        response.FlagCode = (int)ErrorCodes.ERROR_DB;
                                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                    }
                                }
                                else
                                {
                                    response.Message = "An error has occurred";
                                    response.FlagCode = (int)ErrorCodes.ERROR_GETTING_USER_CARDS;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                            }
                            else
                            {
                                response.Message = "Invalid UserID";
                                response.FlagCode = (int)ErrorCodes.INVALID_USER_ID;
                                response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                            }
                        }
                        else
                        {
                            response.Message = "Invalid CardStatus";
                            response.FlagCode = (int)ErrorCodes.INVALID_CARD_STATUS;
                            response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                        }
                    }
                    else
                    {
                        response.Message = "CardStatus is null";
                        response.FlagCode = (int)ErrorCodes.REQ_NULL;
                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                    }
                    //Log Details
                    Global.getInstance().Log(Session, cardRequest != null ? cardRequest.UserID : 0, "UpdateCardStatus", "END", new String[] { "Response", Global.getInstance().serializeToJSON(response) });
                }
                else
                {
                    response.Message = "Session is null";
                    response.FlagCode = (int)ErrorCodes.SESSION_NULL;
                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                }
                return response;
            }
            catch (Exception ex)
            {
                //Log Details
                Global.getInstance().Log(Session, cardRequest != null ? cardRequest.UserID : 0, "UpdateCardStatus", "ERROR", new String[] { "Exception Message", ex.Message });
                // Returns a fresh Response rather than the partly filled one, so fields set before
                // the exception are dropped.
                return new Response { Message = "An error has occurred", FlagCode = (int)ErrorCodes.EXCEPTION, GlobalCode = (int)GlobalResponseCodes.ERROR };
            }
        }

        /// <summary>
        /// Requires the request to be present with UserID and SupplementaryID both given as integer
        /// strings, then returns the repository's eligibility Response unchanged.
        /// </summary>
        [Route("CheckCardEligibility")]
        [HttpPost]
        public Response CheckCardEligibility(CardEligibilityRequest cardEligibilityRequest)
        {
            // Never assigned in this method, so every log entry from this endpoint carries an
            // empty session.
            String Session = "";
            Response response = null;
            int userID;
            // Parsed before the try block so the START, END and ERROR logs can all use it. A null
            // request (through the ?. operator) or a non-numeric UserID leaves userID at 0.
            Int32.TryParse(cardEligibilityRequest?.UserID, out userID);
            try
            {
                //Log Details
                Global.getInstance().Log(Session, userID, "CheckCardEligibility", "START", new String[] { "cardEligibilityRequest", Global.getInstance().serializeToJSON(cardEligibilityRequest) });
                response = new Response();
                if (cardEligibilityRequest != null)
                {
                    int result;
                    // The parsed numbers are thrown away and the request goes to the repository
                    // with its original strings. For example, UserID "15" with SupplementaryID ""
                    // makes isSupp false and returns INVALID_CARD_ELIGIBILITY_PARAM.
                    bool isUserID = (cardEligibilityRequest.UserID != null && int.TryParse(cardEligibilityRequest.UserID, out result));
                    int result1;
                    bool isSupp = (cardEligibilityRequest.SupplementaryID != null && int.TryParse(cardEligibilityRequest.SupplementaryID, out result1));
                    if (isUserID & isSupp)
                        response = cardRepository.CheckCardEligibility(cardEligibilityRequest);
                    else
                    {
                        response.Message = "An error has occurred";
                        response.FlagCode = (int)ErrorCodes.INVALID_CARD_ELIGIBILITY_PARAM;
                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                    }
                }
                else
                {
                    response.Message = "An error has occurred";
                    response.FlagCode = (int)ErrorCodes.CARD_ELIGIBILITY_REQ_NULL;
                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                }
                //Log Details
                Global.getInstance().Log(Session, userID, "CheckCardEligibility", "END", new String[] { "Response", Global.getInstance().serializeToJSON(response) });
                return response;
            }
            catch (Exception ex)
            {
                //Log Details
                Global.getInstance().Log(Session, userID, "CheckCardEligibility", "ERROR", new String[] { "Exception Message", ex.Message });
                return new Response { Message = "An error has occurred", FlagCode = (int)ErrorCodes.CHECK_CARD_ELIGIBILITY_EXCEPTION, GlobalCode = (int)GlobalResponseCodes.ERROR };
            }
        }

        /// <summary>
        /// Runs a chain of gates in a fixed order: required fields, any earlier request already in
        /// progress, listener status, queuing the change request, holiday lookup, today's schedule
        /// window, and the waiting time since the last reset request. Only when every gate passes
        /// does it call the repository's UpdateCardPin. Each failing gate returns its own FlagCode.
        /// </summary>
        [Route("UpdateCardPin")]
        [HttpPost]
        public Response UpdateCardPin(UpdateCardPinRequest cardPinRequest)
        {
            String Session = "";
            List<UserCard> userCards = new List<UserCard>();
            Response response = null;
            try
            {
                response = new Response();
                // The START log serializes a new request that copies only UserID and AppVersion,
                // so neither PIN value is handed to the logger.
                if (cardPinRequest != null)
                {
                    //Log Details
                    Global.getInstance().Log(Session, 0, "UpdateCardPin", "START", new String[] { "CardStatus", "cardPinRequest", Global.getInstance().serializeToJSON(new UpdateCardPinRequest { UserID = cardPinRequest.UserID, AppVersion = cardPinRequest.AppVersion }) });
                    // Session stays empty for this endpoint, and the repository is given that
                    // empty value.
                    Session = String.Empty;
                    cardRepository.Session = Session;
                    // Both PINs must be non-empty and UserID non-zero. Otherwise MISSING_REQ_FIELD
                    // is returned and no repository call is made.
                    if (!String.IsNullOrEmpty(cardPinRequest.currentPin) && !String.IsNullOrEmpty(cardPinRequest.newPin) && cardPinRequest.UserID != 0)
                    {
                        // Fetched up front because it is used both for the latest-request lookup
                        // and for the final PIN update. Whether it is empty is only checked just
                        // before that update.
                        string cardNumber = Global.getInstance().getCardNumber(cardPinRequest.UserID);
                        string resetPINRequestedAlready = cardRepository.ChangePINAlreadyRequested(cardPinRequest.UserID);
                        // "NO" lets the change continue, "YES" returns REQUEST_VALUE_TRUE_ALREADY,
                        // and any other answer, including empty, returns
                        // ERROR_WHILE_CHECKING_IF_REQUEST_ALREADY_TRUE.
                        if (!String.IsNullOrEmpty(resetPINRequestedAlready) && resetPINRequestedAlready == "NO")
                        {
                            // Defaults to "YES", so the first-call check runs only when AppVersion
                            // is empty or CompareVersionTo("4.30.22") returns zero or less. Other
                            // versions go straight to the YES path.
                            string listenerStatus = "YES";
                            if (String.IsNullOrEmpty(cardPinRequest.AppVersion) || (!String.IsNullOrEmpty(cardPinRequest.AppVersion) && cardPinRequest.AppVersion.CompareVersionTo("4.30.22") <= 0))
                                listenerStatus = cardRepository.ChangePINAlreadyRequested_OnFirstCall(cardPinRequest.UserID);
                            if (!String.IsNullOrEmpty(listenerStatus) && listenerStatus == "YES")
                            {
                                // Queued before the holiday, schedule and waiting-time checks, so
                                // it runs even when one of those later checks rejects the request.
                                // Only a trimmed, case-insensitive "TRUE" counts as success.
                                string resetPINRequest_Status = cardRepository.PushChangePINRequests(cardPinRequest.UserID);
                                if (!String.IsNullOrEmpty(resetPINRequest_Status) && resetPINRequest_Status.ToUpper().Trim() == "TRUE")
                                {
                                    DateTime dateOfChangePINRequest = DateTime.Now;
                                    // Today's date is passed as "yyyyMMdd". A null list means the
                                    // lookup failed (ERROR_DB_HOLIDAYS), while an empty list is
                                    // handed on to isHoliday.
                                    List<DateTime> dates = cardRepository.getHolidays(dateOfChangePINRequest.ToString("yyyyMMdd"));
                                    if (dates != null)
                                    {
                                        // A three-way string: "TRUE" selects the holiday schedule,
                                        // "ERROR" or empty stops with TQ_DATA_FAILURE_HOLIDAY, and
                                        // any other value selects the weekday schedule.
                                        String isHoliday = dateOfChangePINRequest.isHoliday(dates);
                                        if (!String.IsNullOrEmpty(isHoliday) && !isHoliday.ToUpper().Equals("ERROR"))
                                        {
                                            // On a non-holiday Tuesday this matches entries whose
                                            // Day, trimmed and upper-cased, is "TUESDAY". On a
                                            // holiday it matches "HOLIDAY" whatever the weekday.
                                            var predicate = new Predicate<CardEvents_Schedule>(
                                                                    s => s.Day.ToUpper().Trim() == (isHoliday.ToUpper().Equals("TRUE") ? "HOLIDAY" : dateOfChangePINRequest.DayOfWeek.ToString().ToUpper().Trim()));
                                            var currentCardEvent_Schedule = Global.getInstance().cardEvents_Schedules.Find(predicate);
                                            if (currentCardEvent_Schedule != null)
                                            {
                                                // Start and end must be "HH:mm". A value in any
                                                // other format throws and ends in
                                                // UPDATE_CARD_PIN_EXCEPTION.
                                                DateTime currTime = DateTime.ParseExact(currentCardEvent_Schedule.ChangePINStarting, "HH:mm", null);
                                                var startTime = new DateTime(dateOfChangePINRequest.Year, dateOfChangePINRequest.Month, dateOfChangePINRequest.Day, currTime.Hour, currTime.Minute, 0);
                                                DateTime currTime1 = DateTime.ParseExact(currentCardEvent_Schedule.ChangePINEnding, "HH:mm", null);
                                                var endTime = new DateTime(dateOfChangePINRequest.Year, dateOfChangePINRequest.Month, dateOfChangePINRequest.Day, currTime1.Hour, currTime1.Minute, 0);
                                                // Both ends are inclusive and use today's date. With
                                                // "08:00" and "17:30", a request at 17:30:00 passes
                                                // but one at 17:30:01 returns
                                                // CHANGE_PIN_SCHEDULE_ENDED. An end earlier than the
                                                // start leaves no time that passes.
                                                if (dateOfChangePINRequest >= startTime && dateOfChangePINRequest <= endTime)
                                                {
                                                    // A three-state string: "YES" allows the update,
                                                    // "NO" means the waiting time has not passed, and
                                                    // "ERROR" means the earlier request data could not
                                                    // be read.
                                                    string allowedToBePushed = "NO";
                                                    string latestResetPINRequestedDate = cardRepository.GetLatestResetPINRequestDate(cardPinRequest.UserID, cardNumber);
                                                    if (!String.IsNullOrEmpty(latestResetPINRequestedDate) && !latestResetPINRequestedDate.ToUpper().Equals("ERROR"))
                                                    {
                                                        // "NOREQUESTS" means there is no earlier reset
                                                        // request, so no waiting time applies.
                                                        if (latestResetPINRequestedDate == "NOREQUESTS")
                                                            allowedToBePushed = "YES";
                                                        else
                                                        {
                                                            // Must match "yyMMddHHmmss" exactly, or ParseExact
                                                            // throws into the catch block.
                                                            DateTime latestResetPINRequestedDate_DateTime = DateTime.ParseExact(latestResetPINRequestedDate, "yyMMddHHmmss", null);
                                                            string expectedWaitingHours = cardRepository.calculateExpectedWaitingHoursOfForgotPIN(latestResetPINRequestedDate_DateTime);
                                                            double forgotPIN_expectedWaitingHours = 0.0;
                                                            // A waiting-hours value that does not parse as a
                                                            // double gives ERROR, not NO.
                                                            bool isForgotPIN_expectedWaitingHoursExtractedToDouble = double.TryParse(expectedWaitingHours, out forgotPIN_expectedWaitingHours);
                                                            if (isForgotPIN_expectedWaitingHoursExtractedToDouble)
                                                            {
                                                                // Strictly later only. With a last request at 10:00
                                                                // and 48 waiting hours, a call at exactly 10:00 two
                                                                // days later still gets NO.
                                                                if (dateOfChangePINRequest > latestResetPINRequestedDate_DateTime.AddHours(forgotPIN_expectedWaitingHours))
                                                                    allowedToBePushed = "YES";
                                                                else
                                                                    allowedToBePushed = "NO";
                                                            }
                                                            else
                                                                allowedToBePushed = "ERROR";
                                                        }
                                                    }
                                                    else
                                                        allowedToBePushed = "ERROR";
                                                    if (allowedToBePushed == "YES")
                                                    {
                                                        // A fixed product reference passed to the repository
                                                        // unchanged for every PIN update.
                                                        string hardCodedProductReference = "00000164";
                                                        if (!String.IsNullOrEmpty(cardNumber))
                                                        {
                                                            // The repository's Response is returned as is, and
                                                            // null becomes ERROR_UPDATE_PIN.
                                                            response = cardRepository.UpdateCardPin(cardPinRequest.UserID, hardCodedProductReference, cardNumber, cardPinRequest.currentPin, cardPinRequest.newPin);
                                                            if (response == null)
                                                            {
                                                                response = new Response();
                                                                response.Message = "An error has occurred";
                                                                response.FlagCode = (int)ErrorCodes.ERROR_UPDATE_PIN;
                                                                response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            response.Message = "Invalid UserID or Card not Active - Couldn't extract cardNumber.";
                                                            response.FlagCode = (int)ErrorCodes.CARD_NUMBER_NOT_FOUND;
                                                            response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                                        }
                                                    }
                                                    else if (allowedToBePushed == "ERROR")
                                                    {
                                                        response.Message = "An error has occured";
                                                        response.FlagCode = (int)ErrorCodes.TQ_DATA_FAILURE;
                                                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                                    }
                                                    else
                                                    {
                                                        response.Message = "An error has occured";
                                                        response.FlagCode = (int)ErrorCodes.RESET_PIN_WAITED_LESS_THAN_WAITING_TIME;
                                                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                                    }
                                                }
                                                else
                                                {
                                                    response.Message = "An error has occured";
                                                    response.FlagCode = (int)ErrorCodes.CHANGE_PIN_SCHEDULE_ENDED;
                                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                                }
                                            }
                                            else
                                            {
                                                response.Message = "An error has occured";
                                                response.FlagCode = (int)ErrorCodes.NO_CARD_EVENT_SCHEDULE_FOUND_FOR_TODAY;
                                                response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                            }
                                        }
                                        else
                                        {
                                            response.Message = "An error has occured";
                                            response.FlagCode = (int)ErrorCodes.TQ_DATA_FAILURE_HOLIDAY;
                                            response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                        }
                                    }
                                    else
                                    {
                                        response.Message = "An error has occured";
                                        response.FlagCode = (int)ErrorCodes.ERROR_DB_HOLIDAYS;
                                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                    }
                                }
                                else
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.ERROR_OBDX_PUSH_CHANGE_PIN;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                            }
                            else if (!String.IsNullOrEmpty(listenerStatus) && listenerStatus == "NO")
                            {
                                // With the listener reported off, the change request is still
                                // queued, but the endpoint reports an error either way.
                                // CHANGE_PIN_OBDX_LISTENER_OFF means it was queued and
                                // ERROR_OBDX_BLOCK_PUSH_IN_QUEUE means it was not.
                                string resetPINRequest_Status = cardRepository.PushChangePINRequests(cardPinRequest.UserID);
                                if (!String.IsNullOrEmpty(resetPINRequest_Status) && resetPINRequest_Status.ToUpper().Trim() == "TRUE")
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.CHANGE_PIN_OBDX_LISTENER_OFF;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                                else
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.ERROR_OBDX_BLOCK_PUSH_IN_QUEUE;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                            }
                            else
                            {
                                // Reached when the first-call check returns empty or anything
                                // other than "YES" or "NO".
                                response.Message = "An error has occured";
                                response.FlagCode = (int)ErrorCodes.ERROR_OBDX_LISTENER;
                                response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                            }
                        }
                        else if (!String.IsNullOrEmpty(resetPINRequestedAlready) && resetPINRequestedAlready == "YES")
                        {
                            response.Message = "An error has occured";
                            response.FlagCode = (int)ErrorCodes.REQUEST_VALUE_TRUE_ALREADY;
                            response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                        }
                        else
                        {
                            response.Message = "An error has occured";
                            response.FlagCode = (int)ErrorCodes.ERROR_WHILE_CHECKING_IF_REQUEST_ALREADY_TRUE;
                            response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                        }
                    }
                    else
                    {
                        response.Message = "Missing one or more fields in request object";
                        response.FlagCode = (int)ErrorCodes.MISSING_REQ_FIELD;
                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                    }
                }
                else
                {
                    response.Message = "Request object is null";
                    response.FlagCode = (int)ErrorCodes.UPDATE_PIN_REQ_NULL;
                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                }
                //Log Details
                Global.getInstance().Log(Session, 0, "UpdateCardPin", "END", new String[] { "Response", Global.getInstance().serializeToJSON(response) });
                return response;
            }
            catch (Exception ex)
            {
                //Log Details
                Global.getInstance().Log(Session, 0, "UpdateCardPin", "ERROR", new String[] { "Exception Message", ex.Message });
                return new Response { Message = "An error has occurred", FlagCode = (int)ErrorCodes.UPDATE_CARD_PIN_EXCEPTION, GlobalCode = (int)GlobalResponseCodes.ERROR };
            }
        }

        /// <summary>
        /// Has two accepted request shapes. One adds the merchant of an earlier transaction to that
        /// card's blacklist. The other, with isBlackListed true, updates an existing blacklist
        /// entry for the user's card and reports MERCHANT_BLACKLIST_DELETED on success. Any other
        /// combination of fields returns BLACKLIST_MERCHANT_MISSING_PARAMETERS.
        /// </summary>
        [Route("BlackListMerchant")]
        [HttpPost]
        public Response BlackListMerchant(BlackListMerchant blackListMerchant)
        {
            Response response = null;
            String Session = "";
            try
            {
                response = new Response();
                //Log Details
                Global.getInstance().Log(Session, 0, "BlackListMerchant", "START", new String[] { "BlackListMerchant", Global.getInstance().serializeToJSON(blackListMerchant) });
                if (blackListMerchant != null)
                {
                    bool isBlackListBool = false;
                    // isBlackListed arrives as a string. bool.TryParse accepts "true" or "false"
                    // in any letter case, and anything else (or null) returns
                    // INVALID_ISBLACKLIST_PARAM.
                    bool isTranType = (blackListMerchant.isBlackListed != null && bool.TryParse(blackListMerchant.isBlackListed, out isBlackListBool));
                    if (isTranType)
                    {
                        // The transaction path needs TranSimID set while MCC, MerchantName and
                        // UserID are left empty and isBlackListed is false, because the card, MCC
                        // and merchant name are all taken from the transaction.
                        if (blackListMerchant.TranSimID != 0 && blackListMerchant.MCC == 0 && String.IsNullOrEmpty(blackListMerchant.MerchantName) && isBlackListBool == false && blackListMerchant.UserID == 0)
                        {
                            KeyValuePair<int, AdditionalInfo> mccAndMerchantName = cardRepository.getMCCAndMerchantName(blackListMerchant.TranSimID);
                            // A Key of 0 means no card was found for the transaction. The merchant
                            // type and the name must also be present before anything is stored.
                            if (mccAndMerchantName.Key != 0 && mccAndMerchantName.Value.merchantDetails != null && !String.IsNullOrEmpty(mccAndMerchantName.Value.merchantDetails.MerchantType) && mccAndMerchantName.Value.merchantDetails.CardAcceptorNameAndLocation != null && !String.IsNullOrEmpty(mccAndMerchantName.Value.merchantDetails.CardAcceptorNameAndLocation.InstitutionMerchantNameConsumerName))
                            {
                                int CardID = mccAndMerchantName.Key;
                                // Int32.Parse throws on a non-numeric merchant type, which ends in
                                // BLACKLIST_MERCHANT_EXCEPTION.
                                int MCC = Int32.Parse(mccAndMerchantName.Value.merchantDetails.MerchantType);
                                string merchantName = mccAndMerchantName.Value.merchantDetails.CardAcceptorNameAndLocation.InstitutionMerchantNameConsumerName;
                                // "NO" means the merchant is not yet blocked for this card, "YES"
                                // returns a duplicate-entry error, and any other answer is treated
                                // as a read failure.
                                string merchantIfExists = cardRepository.CheckMerchantIFBlocked(CardID, MCC, merchantName);
                                if (!String.IsNullOrEmpty(merchantIfExists) && merchantIfExists.Equals("NO"))
                                {
                                    string resultPushingDataIntoDB = cardRepository.PushDataIntoDB(CardID, MCC, merchantName);
                                    // Only a trimmed, case-insensitive "TRUE" counts as stored.
                                    if (!String.IsNullOrEmpty(resultPushingDataIntoDB) && resultPushingDataIntoDB.Trim().ToUpper().Equals("TRUE"))
                                    {
                                        response.Message = "Success";
                                        response.FlagCode = (int)ErrorCodes.MERCHANT_BLACKLIST_SUCCESS;
                                        response.GlobalCode = (int)GlobalResponseCodes.OK;
                                    }
                                    else
                                    {
                                        response.Message = "An error has occured";
                                        response.FlagCode = (int)ErrorCodes.BLACKLIST_MERCHANT_FAILURE;
                                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                    }
                                }
                                else if (!String.IsNullOrEmpty(merchantIfExists) && merchantIfExists.Equals("YES"))
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.MERCHANT_BLACKLIST_DUPLICATE_ENTRY;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                                else
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.ERROR_GETTING_MERCHANT_FROM_SHADOW;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                            }
                            else
                            {
                                response.Message = "An error has occurred";
                                response.FlagCode = (int)ErrorCodes.BLACKLIST_NEW_FROM_TRAN_FAILURE;
                                response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                            }
                        }
                        else if (blackListMerchant.TranSimID == 0 && isBlackListBool == true && blackListMerchant.UserID != 0 && blackListMerchant.MCC != 0 && !String.IsNullOrEmpty(blackListMerchant.MerchantName))
                        {
                            // The caller supplies UserID, MCC and MerchantName with TranSimID 0
                            // and isBlackListed true. The card is resolved from the user, and a
                            // CardID of zero or below returns ERROR_GETTING_CARD_ID.
                            int CardID = cardRepository.GetCardIDFromDB(blackListMerchant.UserID);
                            if (CardID > 0)
                            {
                                string merchantIfExists = cardRepository.CheckMerchantIFBlocked(CardID, blackListMerchant.MCC, blackListMerchant.MerchantName);
                                // The update is only attempted for an entry that already exists.
                                // "NO" returns MERCHANT_BLACKLIST_ENTRY_NOT_FOUND.
                                if (!String.IsNullOrEmpty(merchantIfExists) && merchantIfExists.Equals("YES"))
                                {
                                    // The whole request object is passed along, not only the MCC
                                    // and name.
                                    string resultUpdateShadowDB_Merchants = cardRepository.UpdateUserCards_MerchantBlackList(CardID, blackListMerchant);
                                    if (!String.IsNullOrEmpty(resultUpdateShadowDB_Merchants) && resultUpdateShadowDB_Merchants.ToUpper().Trim().Equals("TRUE"))
                                    {
                                        response.Message = "Success";
                                        response.FlagCode = (int)ErrorCodes.MERCHANT_BLACKLIST_DELETED;
                                        response.GlobalCode = (int)GlobalResponseCodes.OK;
                                    }
                                    else
                                    {
                                        response.Message = "An error has occurred";
                                        response.FlagCode = (int)ErrorCodes.MERCHANT_BLACKLIST_DELETION_FAILURE;
                                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                    }
                                }
                                else if (!String.IsNullOrEmpty(merchantIfExists) && merchantIfExists.Equals("NO"))
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.MERCHANT_BLACKLIST_ENTRY_NOT_FOUND;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                                else
                                {
                                    response.Message = "An error has occured";
                                    response.FlagCode = (int)ErrorCodes.ERROR_GETTING_MERCHANT_FROM_SHADOW;
                                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                                }
                            }
                            else
                            {
                                response.Message = "an error has occurred";
                                response.FlagCode = (int)ErrorCodes.ERROR_GETTING_CARD_ID;
                                response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                            }
                        }
                        else
                        {
                            response.Message = "An error has occurred";
                            response.FlagCode = (int)ErrorCodes.BLACKLIST_MERCHANT_MISSING_PARAMETERS;
                            response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                        }
                    }
                    else
                    {
                        response.Message = "An error has occurred";
                        response.FlagCode = (int)ErrorCodes.INVALID_ISBLACKLIST_PARAM;
                        response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                    }
                }
                else
                {
                    response.Message = "An error has occurred";
                    response.FlagCode = (int)ErrorCodes.BLACKLIST_NULL;
                    response.GlobalCode = (int)GlobalResponseCodes.ERROR;
                }
                //Log Details
                Global.getInstance().Log(Session, 0, "BlackListMerchant", "END", new String[] { "Response", Global.getInstance().serializeToJSON(response) });
                return response;
            }
            catch (Exception ex)
            {
                // No END entry is written on this path, only the ERROR entry with the exception
                // message.
                Global.getInstance().Log(Session, 0, "BlackListMerchant", "ERROR", new String[] { "Exception Message", ex.Message });
                return new Response { Message = "An error has occurred", FlagCode = (int)ErrorCodes.BLACKLIST_MERCHANT_EXCEPTION, GlobalCode = (int)GlobalResponseCodes.ERROR };
            }
        }
    }
}
