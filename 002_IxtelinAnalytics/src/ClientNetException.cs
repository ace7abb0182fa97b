using System;
using System.Net.Http;
using System.Text;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// Base of the HTTP client failures. The message names the failed request's method and URL,
    /// and with debug also its headers and body.
    /// </summary>
    public class ClientNetException : Exception
    {
        public ClientNetException(HttpRequestMessage request, bool debug) : this(null, request, debug)
        {

        }

        public ClientNetException(Exception innerEx, HttpRequestMessage request, bool debug) : base(DescribeRequest(request, debug), innerEx)
        {

        }

        private static string DescribeRequest(HttpRequestMessage request, bool debug)
        {
            if (request == null)
                return "Request failed.";

            var builder = new StringBuilder($"Request failed: {request.Method} {request.RequestUri}");
            if (debug)
            {
                builder.AppendLine();
                builder.Append(request.Headers.ToString());
                if (request.Content is StringContent content)
                {
                    builder.Append(content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
            return builder.ToString();
        }
    }
}
