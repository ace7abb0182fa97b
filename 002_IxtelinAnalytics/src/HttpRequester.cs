using System.Net.Http;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Ixtelin.Analytics
{
    internal class RequestOptions
    {
        public string HostAndPath { get; set; }

        public string QueryString { get; set; }

        /// <summary>
        /// Headers is created with the options and cannot be replaced, only filled.
        /// </summary>
        public Dictionary<string, string> Headers { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns an empty string rather than throwing when the header is missing, so callers
        /// cannot tell a missing header from an empty one.
        /// </summary>
        public string GetHeader(string key)
        {
            if (Headers.ContainsKey(key))
                return Headers[key];
            else
                return string.Empty;
        }
    }

    internal struct RequestResult
    {
        public HttpRequestMessage RequestMessage { get; set; }

        public HttpResponseMessage ResponseMessage { get; set; }

        public string Data { get; set; }
    }
}
