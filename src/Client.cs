/*
 * Synchronous JSON client for the REST API rooted at Endpoints.ApiHost. Each request method builds
 * an HttpRequestMessage with an Accept: application/json header through BuildRequestUri, mostly
 * via CreateRequest. It sends that message through SendRequest, which blocks on SendRequestAsync
 * and adds auth headers, then logs the exchange and usually checks the status through Response.
 * Authentication is chosen per request from the account: a blank ClientId sends the token in
 * Access-Token and Client-Secret headers, any other ClientId sends it as a Bearer token.
 * GenerateToken skips those headers and sets its own. One HttpClient lives as long as the object
 * and is released by Dispose.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Selletec.ErpLink.Fortnox
{
    public class Client : IDisposable
    {
        private static readonly ILog _log = Logger.Get<Client>();
        
        private readonly Uri _baseAddress;
        private readonly HttpClient _httpClient;
        private readonly AccountSettings _account;
        /// <summary>
        /// Null when built with the account-only constructor, which Program uses only to call
        /// GenerateToken.
        /// </summary>
        private readonly string _accessToken;
        
        /// <summary>
        /// When set, WriteLog also logs response bodies of reads, and WriteSendingDataToLog logs
        /// request bodies.
        /// </summary>
        public bool Verbose { get; set; }

        public Client(AccountSettings account, string accessToken)
            : this(account)
        {
            _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
        }

        public Client(AccountSettings account)
        {
            _account = account ?? throw new ArgumentNullException(nameof(account));
            _baseAddress = Endpoints.ApiHost;
            _httpClient = new HttpClient();
        }
        
        public void Dispose()
        {
            _httpClient.Dispose();
        }
        
        /// <summary>
        /// Generiert einen Token.
        /// Wichtig: dazu benötigt es als Authentifizierung Authorization-Code und Client-Secret,
        /// nicht wie in der Doku aufgeführt AccessToken und Client-Secret.
        /// </summary>
        /// <returns>Token</returns>
        public object GenerateToken()
        {
            // Irgendein Endpoint als Basis für die Request-URI
            string path = Endpoints.Customers;
            var request = new HttpRequestMessage(HttpMethod.Get, BuildRequestUri(path));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("Authorization-Code", _account.AuthorizationCode);
            request.Headers.Add("Client-Secret", _account.ClientSecret);

            // false keeps SetAuthHeaders from adding token headers next to the ones set above.
            var response = SendRequest(request, false);

            WriteLog(HttpMethod.Get, request.RequestUri.PathAndQuery, null, response, false);
            return response.Validate(HttpStatusCode.OK).AsObject();
        }
        
        public JObject CreateObject(string path, JToken data)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            if (data == null) throw new ArgumentNullException(nameof(data));

            // Creation counts as success only with 201 Created, not 200.
            return SendJson(path, data, HttpMethod.Post, HttpStatusCode.Created).AsObject();
        }

        public JObject UpdateObject(string path, JToken data, string key)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
            if (data == null) throw new ArgumentNullException(nameof(data));

            string jsonString = JsonConvert.SerializeObject(data);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // The key is escaped so article numbers or codes with reserved characters stay one
            // path segment.
            var request = CreateRequest(HttpMethod.Put, $"{path}/{Uri.EscapeDataString(key)}", content); 
            var response = SendRequest(request);

            // Logged after sending, while SendJson logs the body before the request goes out.
            WriteSendingDataToLog(request.Method, request.RequestUri.PathAndQuery, jsonString);
            WriteLog(HttpMethod.Put, request.RequestUri.PathAndQuery, null, response, true);
            // PUT updates expect 200 OK.
            return response.Validate(HttpStatusCode.OK).AsObject();
        }
        
        /// <param name="validate">false returns the response whatever its status.</param>
        public Response GetJson(string path, Dictionary<string, string> parameters = null, bool validate = true)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            
            // parameters become the query string; see BuildRequestUri.
            HttpRequestMessage request = CreateRequest(HttpMethod.Get, path, null, parameters);
            
            Response response = SendRequest(request);

            WriteLog(HttpMethod.Get, request.RequestUri.PathAndQuery, null, response, false);
            return validate ? response.Validate(HttpStatusCode.OK) : response;
        }

        public object GetJson(string path, string key)
        {
            // An empty key returns null without any request, the same result as a 404 below.
            if (string.IsNullOrEmpty(key)) return null;
            
            HttpRequestMessage request = CreateRequest(HttpMethod.Get, $"{path}/{Uri.EscapeDataString(key)}", null);
            Response response = SendRequest(request);

            WriteLog(HttpMethod.Get, request.RequestUri.PathAndQuery, null, response, false);
            // 404 means the object does not exist and yields null; any other status goes on to
            // Validate with 200.
            if (response.Is(HttpStatusCode.NotFound)) return null;

            return response.Validate(HttpStatusCode.OK).AsObject();
        }
        
        /// <summary>
        /// Serializes any object with default Json.NET settings, sends it as UTF-8 JSON with the
        /// given method, and returns the result of Validate with expectedResponse.
        /// </summary>
        public Response SendJson(string path, object obj, HttpMethod httpMethod, HttpStatusCode expectedResponse)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            string jsonString = JsonConvert.SerializeObject(obj);
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            var request = CreateRequest(httpMethod, path, content); 
            WriteSendingDataToLog(httpMethod, path, jsonString);
            Response response = SendRequest(request);

            WriteLog(HttpMethod.Post, request.RequestUri.PathAndQuery, jsonString, response, true);
            return response.Validate(expectedResponse);
        }

        private HttpRequestMessage CreateRequest(HttpMethod httpMethod, string path, HttpContent content, Dictionary<string, string> parameters = null)
        {
            return new HttpRequestMessage(httpMethod, BuildRequestUri(path, parameters))
            {
                Content = content,
                Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
            };
        }

        /// <summary>
        /// Resolves path against the API host, then resolves a "?k=v&amp;..." reference against
        /// that URI, which keeps the path and sets the query. Values are URL-encoded by
        /// HttpUtility, with a space becoming +; keys go in as given. Example: "customers" with
        /// {page: "2", q: "a b"} gives .../3/customers?page=2&amp;q=a+b.
        /// </summary>
        private Uri BuildRequestUri(string path, Dictionary<string, string> parameters = null)
        {
            Uri uri = new Uri(_baseAddress, path);
            if ((parameters == null) || (parameters.Count == 0)) return uri;

            var stringBuilder = new StringBuilder("?");
            foreach (string key in parameters.Keys)
            {
                // A length of 1 means only the '?' is there, so the first pair gets no '&'.
                if (stringBuilder.Length > 1) stringBuilder.Append("&");
                stringBuilder.Append($"{key}={HttpUtility.UrlEncode(parameters[key])}");
            }

            return new Uri(uri, stringBuilder.ToString());
        }
        
        /// <summary>
        /// addAuthHeaders is false only for GenerateToken.
        /// </summary>
        private Response SendRequest(HttpRequestMessage request, bool addAuthHeaders = true)
        {
            return RunSync(() => SendRequestAsync(request, addAuthHeaders));
        }

        private void WriteLog
        (
            HttpMethod method,
            string path,
            string content,
            Response response,
            bool forceWriteLog)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(method).Append(" ");
            stringBuilder.Append(path).Append(" ");
            if (content != null) stringBuilder.Append("[ " + content + " ]");
            stringBuilder.Append($"\n => HTTP {response.Status}");
            if (response.Location != null) stringBuilder.Append($" Location: {response.Location}");

            // Bodies of writes are always logged, because their callers pass true; bodies of reads
            // are logged only when Verbose is set.
            if (Verbose | forceWriteLog) stringBuilder.Append("Content: \n " + response.Content);

            _log.Debug(stringBuilder);
        }

        private void WriteSendingDataToLog
        (
            HttpMethod method,
            string path,
            string content)
        {
            if (!Verbose) { return; }

            var stringBuilder = new StringBuilder();
            stringBuilder.Append("Data will be sent to: ");
            stringBuilder.Append(path).Append(" ");
            stringBuilder.Append("via").Append(" ");
            stringBuilder.Append(method).Append(" "); 
            //content
            stringBuilder.Append("\nSending content: " + content);

            _log.Debug(stringBuilder);
        }

        private async Task<Response> SendRequestAsync(HttpRequestMessage request, bool addAuthHeaders)
        {
            if (addAuthHeaders) SetAuthHeaders(request);

            // The HttpResponseMessage is disposed at the end of this block, so the body is first
            // copied into a Response of plain values.
            using (var response = await _httpClient.SendAsync(request))
            {
                return new Response
                {
                    StatusCode = response.StatusCode,
                    Location = response.Headers.Location?.ToString(),
                    Content = await response.Content.ReadAsStringAsync()
                };
            }
        }
        
        private void SetAuthHeaders(HttpRequestMessage request)
        {
            // wenn mit ClientId gesendet wird, dann wird der OAuth2-Token verwendet. Ansonsten der generierte Token.
            if (string.IsNullOrWhiteSpace(_account.ClientId))
            {
                request.Headers.Add("Access-Token", _accessToken);
                request.Headers.Add("Client-Secret", _account.ClientSecret);
            }
            else
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }
        }

        /// <summary>
        /// Task.Run moves the async work to the thread pool, so blocking on GetResult cannot
        /// deadlock on a synchronization context of the caller; GetAwaiter rethrows the original
        /// exception instead of an AggregateException.
        /// </summary>
        private static T RunSync<T>(Func<Task<T>> asyncMethod)
        {
            return Task.Run(asyncMethod).GetAwaiter().GetResult();
        }
    }
}
