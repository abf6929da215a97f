/*
 * Exposes fee lookup, fee push, fee reversal and specific-fee push as Web API routes, each
 * checking its input before delegating to one FeesRepository held by the controller. Each action
 * reads a session id from the Session header or, where offered, an InternalSession argument. It
 * then either calls the repository or fills a FeesResponse with GlobalCode 1 and a FlagCode
 * distinct to that failure. Activity is logged under a tag built from that session id, and a
 * caught exception becomes an error response with its own FlagCode.
 */
using velvoVel.Common;
using velvoVel.Models;
using velvoVel.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace velvoVel.Controllers
{
    public class FeesController : ApiController
    {
        /// <summary>
        /// Created once in the constructor and used by every action of this controller instance.
        /// </summary>
        FeesRepository FeeRep;
        public FeesController()
        {
            this.FeeRep = new FeesRepository();
        }

        /// <summary>
        /// get fee
        /// </summary>
        /// <param name="tranId"></param>
        /// <param name="type"></param>
        /// <param name="receiverID"></param>
        /// <param name="Amount"></param>
        /// <param name="DrAmount"></param>
        /// <param name="CrAmount"></param>
        /// <param name="InternalSession"></param>
        /// <returns></returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("GetFee")]
        public FeesResponse<List<Fee>> GetFee(int tranId, string type =null, int receiverID = 0, decimal Amount = 0, decimal DrAmount = 0, decimal CrAmount = 0, string InternalSession = null)
        {
            FeesResponse<List<Fee>> objResponse = null;
            // Stays empty when no session is found, so log tags then read just "Fees Engine-".
            string uTranID = "";
            try
            {
                // The InternalSession argument lets an in-process caller with no HTTP request
                // supply the session instead of the header.
                if ((Request != null && Request.Headers.Contains("Session")) || !string.IsNullOrEmpty(InternalSession))
                {
                    // A null Request marks an in-process call, so InternalSession is used;
                    // otherwise the first Session header value is taken.
                    uTranID = Request == null ? InternalSession : Request.Headers.GetValues("Session").First();

                    objResponse = new FeesResponse<List<Fee>>();
                    Global.getInstance().Log("Fees Engine-" + uTranID, 0, "GetFeeController", "START", "tranId", tranId.ToString(), "type", type, "receiverId", receiverID.ToString(), "Amount", Amount.ToString(), "dramount", DrAmount.ToString(), "CrAmount", CrAmount.ToString());

                    // Either a positive tranId is given alone, or tranId is 0 and type, receiver
                    // and all three amounts are set and positive; e.g. tranId 0 with Amount 10 but
                    // DrAmount 0 falls to FlagCode 66, as does any negative tranId.
                    if ((tranId > 0) || (tranId == 0 && !string.IsNullOrEmpty(type) && receiverID > 0 && Amount > 0 && DrAmount > 0 && CrAmount > 0))
                    {
                        //function to return fees
                        objResponse = FeeRep.GetFee(tranId, type, receiverID, Amount, DrAmount, CrAmount);
                    }
                    else
                    {
                        // FlagCode 66 marks failed parameter validation for GetFee.
                        objResponse.GlobalCode = 1;
                        objResponse.FlagCode = 66;
                        objResponse.Message = "An error has occurred";
                    }
                }
                else
                {
                    // No session from either source gives FlagCode 127, and the repository is not
                    // called.
                    objResponse = new FeesResponse<List<Fee>>();
                    objResponse.GlobalCode = 1;
                    objResponse.FlagCode = 127;
                    objResponse.Message = "An error has occurred";
                }
                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "GetFeeController", "End", "Returned:" + Global.getInstance().serializeToJSON(objResponse));
            }
            catch (Exception ex)
            {
                // Any exception, from logging or the repository, replaces whatever response was
                // built with FlagCode 65.
                objResponse = new FeesResponse<List<Fee>>() { Message = "An error has occurred", FlagCode = 65, GlobalCode = 1 };
                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "GetFeeController", "ERROR", "Exception message : " + ex.Message + ", Returned: " + Global.getInstance().serializeToJSON(objResponse));
            }
            return objResponse;
        }

        /// <summary>
        /// push fee
        /// </summary>
        /// <param name="pushFeeObj"></param>
        /// <param name="InternalSession"></param>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("PushFee")]
        public FeesResponse<object> PushFee(PushFeeObj pushFeeObj, string InternalSession = null)
        {
            FeesResponse<object> objResponse = null;
            string uTranID = "";
            try
            {
                if ((Request != null && Request.Headers.Contains("Session")) || !string.IsNullOrEmpty(InternalSession))
                {
                    uTranID = Request == null ? InternalSession : Request.Headers.GetValues("Session").First();
                    objResponse = new FeesResponse<object>();
                    // A null pushFeeObj throws when reading tranID here, which the catch turns
                    // into FlagCode 70.
                    Global.getInstance().Log("Fees Engine-" + uTranID, 0, "PushFeeController", "START", "tranID" + pushFeeObj.tranID + ", doGetFee: " + pushFeeObj.doGetFee);

                    //push only if tran ID is provided
                    if (pushFeeObj.tranID != 0)
                    {
                        //get fees
                        if (!string.IsNullOrEmpty(pushFeeObj.doGetFee))
                        {
                            // doGetFee is only checked for presence, not parsed; the whole object
                            // is passed on to the repository.
                            objResponse = FeeRep.PushFee(pushFeeObj);
                        }
                        else
                        {
                            // FlagCode 72: tranID given but doGetFee empty.
                            objResponse.GlobalCode = 1;
                            objResponse.FlagCode = 72;
                            objResponse.Message = "An error has occurred";
                        }
                    }
                    else
                    {
                        // FlagCode 71: tranID is zero.
                        objResponse.GlobalCode = 1;
                        objResponse.FlagCode = 71;
                        objResponse.Message = "An error has occurred";
                    }
                }
                else
                {
                    // No session from either source gives FlagCode 128.
                    objResponse = new FeesResponse<object>();
                    objResponse.GlobalCode = 1;
                    objResponse.FlagCode = 128;
                    objResponse.Message = "An error has occurred";
                }

                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "PushFeeController", "END", "returned: " + Global.getInstance().serializeToJSON(objResponse));
            }
            catch (Exception ex)
            {
                objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 70, GlobalCode = 1 };
                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "PushFeeController", "ERROR", "Exception message : " + ex.Message + ", Returned: " + Global.getInstance().serializeToJSON(objResponse));
            }
            return objResponse;
        }


        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("ReverseFee")]
        public FeesResponse<object> ReverseFee(ReverseFeeObj reverseFeeObj, string InternalSession = null)
        {
            FeesResponse<object> objResponse = null;
            string uTranID = "";
            try
            {
                if ((Request != null && Request.Headers.Contains("Session")) || !string.IsNullOrEmpty(InternalSession))
                {
                    uTranID = Request == null ? InternalSession : Request.Headers.GetValues("Session").First();
                    objResponse = new FeesResponse<object>();
                    // The null-conditional lets this log a null body before the null check below.
                    Global.getInstance().Log("Fees Engine-" + uTranID, 0, "ReverseFeeController", "START", "pushFeeObj.tranID"+ reverseFeeObj?.transimId);

                    if (reverseFeeObj != null)
                    {
                        if(!string.IsNullOrEmpty(reverseFeeObj.isFeeCard))
                        {
                            // Boolean.Parse accepts only true or false text, ignoring case; any
                            // other value throws and ends in FlagCode 113.
                            var isFeeCard = Boolean.Parse(reverseFeeObj.isFeeCard);
                            // A card reversal needs a non-zero UserID and a non-card reversal a
                            // non-zero transimId; e.g. isFeeCard "false" with transimId 0 gives
                            // FlagCode 114.
                            if ((isFeeCard && reverseFeeObj.UserID!=0) || (!isFeeCard && reverseFeeObj.transimId != 0))
                            {
                                objResponse = FeeRep.ReverseFee(reverseFeeObj,isFeeCard);
                            }
                            else
                            {
                                objResponse.GlobalCode = 1;
                                objResponse.FlagCode = 114;
                                objResponse.Message = "An error has occurred";
                            }
                        }
                        else
                        {
                            // FlagCode 146: isFeeCard missing, so the reversal kind cannot be
                            // chosen.
                            objResponse.GlobalCode = 1;
                            objResponse.FlagCode = 146;
                            objResponse.Message = "An error has occurred";
                        }
                    }
                    else
                    {
                        // FlagCode 145: no request body.
                        objResponse.GlobalCode = 1;
                        objResponse.FlagCode = 145;
                        objResponse.Message = "An error has occurred";
                    }
                }
                else
                {
                    // No session from either source gives FlagCode 129.
                    objResponse = new FeesResponse<object>();
                    objResponse.GlobalCode = 1;
                    objResponse.FlagCode = 129;
                    objResponse.Message = "An error has occurred";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a bad isFeeCard value, yields FlagCode 113.
                objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 113, GlobalCode = 1 };
                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "ReverseFeeController", "ERROR", "Exception message : " + ex.Message + ", Returned: " + Global.getInstance().serializeToJSON(objResponse));
            }
            return objResponse;
        }


        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("PushSpecificFee")]
        public FeesResponse<object> PushSpecificFee(Transaction transaction)
        {
            FeesResponse<object> objResponse = null;
            string uTranID = "";
            try
            {
                // This action takes no InternalSession, so the Session header is its only session
                // source and Request is read directly.
                if (Request.Headers.Contains("Session"))
                {
                    uTranID = Request.Headers.GetValues("Session").First();
                    objResponse = new FeesResponse<object>();

                    Global.getInstance().Log("Fees Engine-" + uTranID, 0, "PushSpecificFee", "START", Global.getInstance().serializeToJSON(transaction));

                    // Checks run in order and the first failing one decides the code: null body
                    // 118, SenderID not positive 123, empty Type 124.
                    if (transaction == null)
                    {
                        objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 118, GlobalCode = 1 };
                    }
                    else if (transaction.SenderID <= 0)
                    {
                        objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 123, GlobalCode = 1 };
                    }
                    else if (string.IsNullOrEmpty(transaction.Type))
                    {
                        objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 124, GlobalCode = 1 };
                    }
                    else
                    {
                        // Only a transaction with a positive SenderID and a non-empty Type reaches
                        // the repository.
                        objResponse = FeeRep.PushSpecificFee(transaction);
                    }
                }
                else
                {
                    // FlagCode 130: no Session header.
                    objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 130, GlobalCode = 1 };
                }

                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "PushSpecificFee", "END", "returned: " + Global.getInstance().serializeToJSON(objResponse));
            }
            catch (Exception ex)
            {
                // Any exception yields FlagCode 75.
                objResponse = new FeesResponse<object>() { Message = "An error has occurred", FlagCode = 75, GlobalCode = 1 };
                Global.getInstance().Log("Fees Engine-" + uTranID, 0, "PushSpecificFee", "ERROR", "Exception message : " + ex.Message + ", Returned: " + Global.getInstance().serializeToJSON(objResponse));
            }
            return objResponse;
        }
    }
}
