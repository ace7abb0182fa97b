/*
 * Turns a method, target options and a JSON body into one HTTP exchange bounded by a per-call
 * timeout, then sorts the outcome. SendAsync builds the request from RequestOptions, reads the
 * whole body before it judges the status, and only on success asks TryReadServerCode for a server
 * "code". RequestResult hands back the request, the response and the body text together.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// Sends one JSON request and returns its result. A transport failure becomes a
    /// ClientRequestException, a non-success status a ClientHttpStatusException, and a non-zero
    /// "code" in a success body a ServerException.
    /// </summary>
    internal class HttpRequester : IDisposable
    {
        private readonly HttpClient _client;
        private readonly bool _debug;

        public HttpRequester(bool debug)
        {
            // The client's own timeout is switched off so only the per-call token in SendAsync
            // limits time; the default of 100 seconds would otherwise cap any longer timeout.
            _client = new HttpClient() { Timeout = Timeout.InfiniteTimeSpan };
            _debug = debug;
        }

        public async Task<RequestResult> SendAsync(HttpMethod method, RequestOptions options, string jsonBody, TimeSpan timeout, CancellationToken ct)
        {
            if (method != HttpMethod.Get && method != HttpMethod.Post)
                throw new ClientNotSupportMethodException($"Method {method} is not supported.");

            // A null or empty query string leaves the URL bare; otherwise "api/x" with "a=1"
            // becomes "api/x?a=1".
            var url = string.IsNullOrEmpty(options.QueryString) ? options.HostAndPath : options.HostAndPath + "?" + options.QueryString;
            var request = new HttpRequestMessage(method, url);
            foreach (var header in options.Headers)
            {
                // The return value is ignored, so a header the request collection refuses is
                // dropped without notice.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (method == HttpMethod.Post)
            {
                // A POST with a null body still sends "{}" as UTF-8 JSON, while a GET carries no
                // body at all.
                request.Content = new StringContent(jsonBody ?? "{}", Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            string data;
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // One timeout covers both sending and reading the body, and cancelling ct also
                // cancels the linked token.
                timeoutCts.CancelAfter(timeout);
                try
                {
                    response = await _client.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
                    data = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && (ex is HttpRequestException || ex is OperationCanceledException))
                {
                    // When the caller's own token has fired, the cancellation escapes unwrapped;
                    // only a timeout or a transport fault is wrapped here.
                    throw new ClientRequestException(ex, request, _debug);
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new ClientHttpStatusException(request, _debug)
                {
                    StatusCode = response.StatusCode,
                    Description = data
                };
            }

            // A missing or zero "code" counts as success; a body such as
            // {"code":3,"message":"busy"} raises ServerException with 3 and "busy".
            if (TryReadServerCode(data, out var code, out var description) && code != 0)
            {
                throw new ServerException(code, description, request, _debug);
            }

            return new RequestResult() { RequestMessage = request, ResponseMessage = response, Data = data };
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private static bool TryReadServerCode(string data, out int code, out string description)
        {
            code = 0;
            description = string.Empty;
            try
            {
                using var document = JsonDocument.Parse(data);
                // A root that is not an object, such as an array, or an object without "code"
                // reports false, leaving code 0 and an empty description.
                if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("code", out var codeElement))
                    return false;
                code = codeElement.GetInt32();
                if (document.RootElement.TryGetProperty("message", out var message))
                    description = message.GetString();
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    internal class RequestOptions
    {
        public string HostAndPath { get; set; }

        public string QueryString { get; set; }

        public Dictionary<string, string> Headers { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns an empty string for a missing key rather than throwing.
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
