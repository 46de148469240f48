/*
 * Makes synchronous requests from this client time out after 30 seconds instead of the WebRequest
 * default of 100 seconds.
 */
using System;
using System.Net;

namespace TORREBEX.Tools
{
    /// <summary>
    /// 请求带超时的WebClient
    /// </summary>
    public class WebClientEx : WebClient
    {
        private const int TimeoutMilliseconds = 30000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = TimeoutMilliseconds;
            return request;
        }
    }
}
