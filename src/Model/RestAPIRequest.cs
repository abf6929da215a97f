/*
 * Holds the parts of an HTTP request (method type, URL, content type, body and a header
 * dictionary) together with fields for the response text and its status, both as text and as
 * HttpStatusCode, plus an authorization flag. All of these are settable properties with no logic.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net;


namespace velvoVel.Model
{
    public class RestAPIRequest
    {

        public string methodType { get; set; }

        public string URL { get; set; }

        public String contentType { get; set; }

        public string body { get; set; }

        /// <summary>
        /// Attribute of key value pairs
        /// </summary>
        public Dictionary<string, string> headers { get; set; }

        public string response { get; set; }
        public string httpStatus { get; set; }

        public HttpStatusCode httpStatusCode { get; set; }

        public Boolean requireAuthorization { get; set; }
         
    } 

}
