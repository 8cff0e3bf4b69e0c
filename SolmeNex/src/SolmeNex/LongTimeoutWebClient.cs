/*
 * Extends WebClient so each HTTP request gets a configurable timeout, defaulting to five minutes,
 * and clears the process-wide default proxy before returning the request.
 */
using System;
using System.Net;

namespace SolmeNex
{
    public class LongTimeoutWebClient : WebClient
    {
        public int? Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            // Non-HTTP requests, such as file URIs, are returned untouched.
            if (httpRequest == null)
            {
                return request;
            }

            if (Timeout.HasValue)
            {
                httpRequest.Timeout = Timeout.Value;
            }
            else
            {
                httpRequest.Timeout = 300000;
            }

            WebRequest.DefaultWebProxy = null;
            return httpRequest;
        }
    }
}
