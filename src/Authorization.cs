/*
 * Manages the OAuth2 tokens for the remote API and persists them in token.json in the working
 * directory. The constructor first makes sure the file exists, then loads it into one
 * TokenContainer that GetAccessToken and RefreshToken share and change in place. GetAccessToken
 * returns the cached access token while its expiry lies ahead; otherwise it refreshes through the
 * token endpoint, which also rewrites the file. One-time setup runs
 * GetUrlToObtainAuthorizationCode, then ObtainRefreshToken with the code from the redirect, then
 * StoreToken. Both token requests go through one HttpClient that carries HTTP Basic credentials
 * built from the client id and secret.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Selletec.ErpLink.Components;

namespace Selletec.ErpLink.Fortnox
{
    public class Authorization
    {
        private const string TOKEN_FILE = "token.json";
        /// <summary>
        /// Seconds taken off the server's expires_in so the token is renewed before it lapses; e.g.
        /// expires_in 3600 gives an expiry 3300 seconds from now.
        /// </summary>
        private const int TOKEN_EXPIRATION_CORRECTION = 300;

        private readonly HttpClient _client;
        private readonly AccountSettings _accountSettings;
        /// <summary>
        /// Loaded once in the constructor; RefreshToken updates it in place, while
        /// ObtainRefreshToken never touches it.
        /// </summary>
        private readonly TokenContainer _tokenContainer;

        private static readonly ILog _log = Logger.Get<Authorization>();

        public Authorization(AccountSettings account)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));

            // Must run before GetTokenContainer, which throws when the file is missing.
            EnsureTokenFileExists();

            _client = CreateAuthorizationClient(account);
            _tokenContainer = GetTokenContainer();
            _accountSettings = account;
        }

        public Uri GetUrlToObtainAuthorizationCode()
        {
            // redirect_uri here is the percent-encoded form of the one ObtainRefreshToken sends;
            // OAuth2 requires the two to match for the code exchange.
            string path = $"auth?client_id={_accountSettings.ClientId}&redirect_uri=https%3A%2F%2Flocalhost%3A44300%2Fcallback&scope=customer%20article%20supplier%20order%20invoice%20supplierinvoice&access_type=offline&state=x&response_type=code";
            return new Uri(Endpoints.AuthenticationHost, path);
        }

        public void EnsureTokenFileExists()
        {
            if (!File.Exists(TOKEN_FILE))
            {
                // The placeholder holds no access token and no expiry, so the first GetAccessToken
                // goes straight to RefreshToken with this text until ObtainCredentials stores a
                // real refresh token.
                StoreToken(new TokenContainer()
                {
                    RefreshToken = "set valid refresh token"
                });
            }
        }

        public async Task<string> GetAccessToken()
        {
            // A null expiry, as in the placeholder file, makes this lifted comparison false and so
            // forces a refresh.
            if (_tokenContainer.AccessTokenExpiration >= DateTime.Now)
            {
                return _tokenContainer.AccessToken;
            }
            
            await RefreshToken();
            return _tokenContainer.AccessToken;
        }

        /// <summary>
        /// Exchanges an authorization code for a new token set and returns it without updating this
        /// instance's container or the file; the caller must pass it to StoreToken, and only a new
        /// Authorization picks it up.
        /// </summary>
        public async Task<TokenContainer> ObtainRefreshToken(string code)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentNullException(nameof(code));
            _log.Info("Requesting new refresh token.");

            var parameters = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = "https://localhost:44300/callback",
                ["code"] = code
            };

            using (var response = await _client.PostAsync(Endpoints.Token, new FormUrlEncodedContent(parameters)))
            {
                string contentType = response.Content.Headers.ContentType.MediaType;
                string content = await response.Content.ReadAsStringAsync();

                // A non-200 status and a non-JSON body both count as failure; the body is then
                // only logged, never parsed.
                if ((response.StatusCode != HttpStatusCode.OK) || (contentType != "application/json"))
                {
                    throw CreateException(response.StatusCode, contentType, content);
                }

                JObject jObject = JObject.Parse(content);
                var container = new TokenContainer
                {
                    AccessTokenExpiration = DateTime.Now.AddSeconds((int)jObject["expires_in"] - TOKEN_EXPIRATION_CORRECTION),
                    AccessToken = (string)jObject["access_token"],
                    RefreshToken = (string)jObject["refresh_token"]
                };

                if (string.IsNullOrWhiteSpace(container.AccessToken))
                    throw new ErpLinkException("AccessToken not found at response.");

                if (string.IsNullOrWhiteSpace(container.RefreshToken))
                    throw new ErpLinkException("RefreshToken not found at response.");

                _log.Debug($"Tokens received. Expiration: {container.AccessTokenExpiration}");

                return container;
            }
        }

        /// <summary>
        /// Overwrites the whole file with camelCase names (accessToken, accessTokenExpiration,
        /// refreshToken); Json.NET matches names case-insensitively on reading, so
        /// GetTokenContainer loads them with default settings.
        /// </summary>
        public void StoreToken(TokenContainer tokenContainer)
        {
            var jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            File.WriteAllText(TOKEN_FILE, JsonConvert.SerializeObject(tokenContainer, jsonSettings));
            _log.Info("Token stored to \"token.json\".");
        }

        /// <summary>
        /// Trades the stored refresh token for a new access token; the refresh token in the
        /// response replaces the stored one, and both are written to token.json so the next run
        /// starts from them.
        /// </summary>
        private async Task RefreshToken()
        {
            _log.Info("Requesting new OAuth2 token.");

            var parameters = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = _tokenContainer.RefreshToken
            };

            using (var response = await _client.PostAsync(Endpoints.Token, new FormUrlEncodedContent(parameters)))
            {
                string contentType = response.Content.Headers.ContentType.MediaType;
                string content = await response.Content.ReadAsStringAsync();

                if ((response.StatusCode != HttpStatusCode.OK) || (contentType != "application/json"))
                {
                    throw CreateException(response.StatusCode, contentType, content);
                }

                JObject jObject = JObject.Parse(content);

                // The tokens are changed before validation, so a response without them leaves them
                // empty in memory; the expiry is moved only after the check, so such tokens are
                // never taken as valid.
                _tokenContainer.AccessToken = (string)jObject["access_token"];
                _tokenContainer.RefreshToken = (string)jObject["refresh_token"];

                if (string.IsNullOrWhiteSpace(_tokenContainer.AccessToken))
                    throw new ErpLinkException("AccessToken not found at response.");
                
                if (string.IsNullOrWhiteSpace(_tokenContainer.RefreshToken))
                    throw new ErpLinkException("RefreshToken not found at response.");

                _tokenContainer.AccessTokenExpiration = DateTime.Now.AddSeconds((int)jObject["expires_in"] - TOKEN_EXPIRATION_CORRECTION);

                // Written on every successful refresh, which keeps the file in step with memory.
                StoreToken(_tokenContainer);

                _log.Debug($"Tokens refreshed. Expiration: {_tokenContainer.AccessTokenExpiration}");
            }
        }

        /// <summary>
        /// Logs the status, content type and full body at Warn, then returns a generic exception
        /// for the caller to throw.
        /// </summary>
        private Exception CreateException(HttpStatusCode statusCode, string contentType, string content)
        {
            _log.Warn($"Authentication request failed with status {statusCode}. ContentType: {contentType} Content: {content}");
            return new ErpLinkException("Authentication failed.");
        }

        private static HttpClient CreateAuthorizationClient(AccountSettings account)
        {
            // HTTP Basic credentials: Base64 of "clientId:clientSecret" as ASCII bytes, sent on
            // every request of this client.
            string authenticationInfos = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{account.ClientId}:{account.ClientSecret}"));

            var httpClient = new HttpClient
            {
                BaseAddress = Endpoints.AuthenticationHost,
                DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue("Basic", authenticationInfos)
                }
            };

            return httpClient;
        }

        /// <summary>
        /// A missing file throws, while an unreadable or malformed file is logged and yields null.
        /// </summary>
        private TokenContainer GetTokenContainer()
        {
            if (!File.Exists(TOKEN_FILE))
            {
                throw new ErpLinkException("Token container file not found. [FileName: \"token.json\"]");
            }

            try
            {
                return JsonConvert.DeserializeObject<TokenContainer>(File.ReadAllText(TOKEN_FILE));
            }
            catch (Exception e)
            {
                _log.Error("Error getting token from file.", e);
            }

            return null;
        }
    }
}
