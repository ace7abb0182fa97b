/*
 * Exception types for the analytics client's failures. Each network-related one derives from
 * ClientNetException and carries the request and the debug flag. The status and server-code
 * variants override Message to put their code first and their description last, while
 * ClientNotSupportMethodException is a plain Exception for a rejected HTTP method.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Ixtelin.Analytics
{
    public class ClientHttpStatusException : ClientNetException
    {
        public ClientHttpStatusException(HttpRequestMessage request, bool debug) : base(request, debug)
        {

        }

        /// <summary>
        /// StatusCode and Description are filled by an object initializer after construction, so
        /// both stay unset until that initializer runs.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        public string Description { get; set; }

        public override string Message
        {
            get
            {
                // For status 404 the message reads "Http status code:404", then the base message,
                // then the description, each on its own line.
                return $"Http status code:{(int)StatusCode}{Environment.NewLine}{base.Message}{Environment.NewLine}{Description}";
            }
        }
    }

    public class ClientNotSupportMethodException : Exception
    {
        public ClientNotSupportMethodException(string msg) : base(msg)
        {

        }
    }

    public class ClientRequestException : ClientNetException
    {
        public ClientRequestException(Exception innerEx, HttpRequestMessage request, bool debug) : base(innerEx, request, debug)
        {

        }

        /// <summary>
        /// Passes a null inner exception for failures that have no underlying cause to wrap.
        /// </summary>
        public ClientRequestException(HttpRequestMessage request, bool debug) : base(null, request, debug)
        {

        }
    }

    public class ServerException : ClientNetException
    {
        public ServerException(int code, string description, HttpRequestMessage request, bool debug) : base(request, debug)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; private set; }

        public string Description { get; private set; }

        public override string Message
        {
            get
            {
                // The message shows the server code, then the base message, then the description.
                return $"Server code:{Code}{Environment.NewLine}{base.Message}{Environment.NewLine}{Description}";
            }
        }
    }
}
