/*
 * Wraps an HTTP reply's status, body and Location header, and turns it into parsed JSON or a
 * matching exception. The Exporter reads bodies through AsObject and depends on the HttpException
 * that a 429 status maps to.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Web;

namespace Selletec.ErpLink.Fortnox
{
    public class Response
    {
        #region Public Properties

        /// <summary>
        /// The status is compared as an int, so this check does not depend on an enum member for
        /// 429.
        /// </summary>
        public static readonly int TooManyRequestsStatusCode = 429;

        public string Location { get; set; }
        public string Content { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public int Status => (int)StatusCode;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// A null or empty body gives null instead of a parse error, so callers that index the
        /// result must expect null.
        /// </summary>
        public JObject AsObject() => string.IsNullOrEmpty(Content) ? null : JObject.Parse(Content);
        public JArray AsArray() => string.IsNullOrEmpty(Content) ? null : JArray.Parse(Content);

        /// <summary>
        /// Returning this lets a call chain, as in Validate(...).AsObject(). Any other status
        /// throws the exception built by AsException.
        /// </summary>
        public Response Validate(HttpStatusCode expectedStatusCode)
        {
            if (StatusCode == expectedStatusCode)
            {
                return this;
            }

            throw AsException();
        }

        /// <summary>
        /// This only builds the exception; the caller decides whether to throw it. Statuses 401,
        /// 400 and 502 give InvalidOperationException, 408 and 504 give TimeoutException, 429 gives
        /// HttpException, and any other status gives a generic InvalidOperationException.
        /// </summary>
        public Exception AsException()
        {
            if (StatusCode == HttpStatusCode.Unauthorized)
            {
                return new InvalidOperationException(
                    $"Request is not authorized. [Status: \"{Status} ({StatusCode})\" ]");
            }

            if (StatusCode == HttpStatusCode.BadGateway || StatusCode == HttpStatusCode.BadRequest)
            {
                return new InvalidOperationException($"Request failed. [Status: \"{Status} ({StatusCode})\" ]");
            }

            if (StatusCode == HttpStatusCode.RequestTimeout || StatusCode == HttpStatusCode.GatewayTimeout)
            {
                return new TimeoutException($"Request timed out. [Status: \"{Status} ({StatusCode})\" ]");
            }

            if ((int)StatusCode == TooManyRequestsStatusCode)
            {
                return new HttpException(TooManyRequestsStatusCode, "Too many requests");
            }

            return new InvalidOperationException($"Service was unable to process the request. [HttpStatus: {Status}]");
        }

        public bool Is(params HttpStatusCode[] statuses) => statuses.Contains(StatusCode);

        public string GetLocationAfter(string path)
        {
            var index = Location?.IndexOf(path, StringComparison.Ordinal);

            // Example: Location "/3/articles/100" with path "/3/articles/" gives "100". Matching
            // is ordinal and uses the first occurrence. A null Location makes index null, the
            // comparison false, and the result null.
            return index >= 0 ? Location.Substring(index.Value + path.Length) : null;
        }

        #endregion Public Methods
    }
}
