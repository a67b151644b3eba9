/*
 * Console entry point of the tool; Main hands control to the base class's Start. The
 * CreateJsonImporter and CreateExporter overrides build an importer or exporter with an access
 * token from GenerateAccessToken, and ObtainCredentials runs the interactive OAuth2 setup. A blank
 * ClientId selects the obsolete scheme: it reuses the access token from token.json if a trial
 * request accepts it, and otherwise generates one from the authorization code. Any other ClientId
 * goes through Authorization and its refresh token. Both schemes read and write the same
 * token.json in the working directory.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.Json;
using Selletec.ErpLink.Fortnox.Import;

namespace Selletec.ErpLink.Fortnox
{
    public class Program : ProgramBase<Settings>
    {
        private static readonly ILog _log = Logger.Get<Program>();

        private const string TOKEN_FILE = "token.json";

        private static void Main(string[] args)
        {
            var program = new Program();
            program.Start(ImportProgram.Fortnox, args, true);
        }

        protected override IImporter CreateJsonImporter(Settings settings)
        {
            return new Importer(settings, GenerateAccessToken());
        }

        protected override Contracts.IExporter CreateExporter(ExportSettings exportSettings)
        {
#pragma warning disable 612
            return new Exporter(exportSettings, Settings, GenerateAccessToken(), LogLevel.Development);
#pragma warning restore 612
        }

        /// <summary>
        /// Builds a new Authorization on each call, so each importer or exporter reloads token.json
        /// and refreshes it when the token has expired.
        /// </summary>
        private string GenerateAccessToken()
        {
            if (string.IsNullOrWhiteSpace(Settings.Account.ClientId))
            {
                return GetAccessToken(Settings.Account);
            }

            Authorization authorization = new Authorization(Settings.Account);
            return RunSync(() => authorization.GetAccessToken());
        }

        // wird nur bei der Benutzung von OAuth2 benötigt
        protected override void ObtainCredentials()
        {
            Authorization authorization = new Authorization(Settings.Account);

            Console.WriteLine("Follow the link:");
            Console.WriteLine(authorization.GetUrlToObtainAuthorizationCode().OriginalString);
            Console.WriteLine();
            Console.WriteLine("- input email/password to login, check the permissions you do wish to grant and press \"Yes, Allow\" button");
            Console.WriteLine("- then you will be redirected to url like 'https://localhost:44300/callback?code=XXXXXXXXXXXXXXXXXXXX'");
            Console.WriteLine("- copy from url argument value of parameter 'code' and input it here");
            Console.WriteLine();

            Console.Write("Input code:");
            string code = Console.ReadLine();

            // The code is used as typed; an empty line makes ObtainRefreshToken throw
            // ArgumentNullException.
            Task<TokenContainer> task = Task.Run(() => authorization.ObtainRefreshToken(code));
            TokenContainer tokenContainer = task.GetAwaiter().GetResult();
            // Stored here because ObtainRefreshToken leaves the file untouched; this Authorization
            // never reloads it, hence the restart.
            authorization.StoreToken(tokenContainer);

            Console.WriteLine("Refresh token successfully requested and stored to token.json, restart tool in common way.");
            Console.ReadLine();
        }

        [Obsolete]
        private string GetAccessToken(AccountSettings settings)
        {
            _log.Info("Getting access token.");

            string accessToken = GetTokenFromFile();
            if (!(string.IsNullOrWhiteSpace(accessToken)))
            {
                bool isValid = IsValidToken(settings, accessToken);
                if (isValid) return accessToken;

                _log.Info("Founded token is not valid.");
            }
            else
            {
                _log.Info("Not found token or file does not contains token.");
            }

            // Reached both when no token was found and when the stored one was rejected with 401.
            string newAccessToken = ObtainToken(settings);
            StoreToken(newAccessToken);

            return newAccessToken;
        }

        [Obsolete]
        private bool IsValidToken(AccountSettings settings, string token)
        {
            _log.Info($"Validating token by getting customer list.");
            using (var client = new Client(settings, token))
            {
                // validate: false, so a 401 comes back as a response instead of an exception.
                Response response = client.GetJson(Endpoints.Customers, validate: false);

                if (response.StatusCode == HttpStatusCode.OK) return true;
                if (response.StatusCode == HttpStatusCode.Unauthorized) return false;

                // Any status other than 200 or 401 ends the run, since it says nothing about the
                // token.
                throw response.AsException();
            }


        }

        [Obsolete]
        private string ObtainToken(AccountSettings settings)
        {
            _log.Info($"Obtaining new token.");

            using (var client = new Client(settings))
            {
#pragma warning disable 612
                // dynamic lets Authorization.AccessToken be read straight off the returned object.
                dynamic result = client.GenerateToken();
                return (string)result.Authorization.AccessToken;
#pragma warning restore 612
            }
        }

        [Obsolete]
        private string GetTokenFromFile()
        {
            if (!File.Exists(TOKEN_FILE)) return null;

            try
            {
                // Only AccessToken is used here; any expiry or refresh token in the file is
                // ignored.
                TokenContainer tokenContainer = JsonConvert.DeserializeObject<TokenContainer>(File.ReadAllText(TOKEN_FILE));
                return tokenContainer.AccessToken;
            }
            catch (Exception e)
            {
                _log.Error("Error getting access token from file.", e);
            }

            return null;
        }

        [Obsolete]
        private void StoreToken(string token)
        {
            var jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            // Overwrites token.json with only an access token, so any refresh token or expiry
            // stored by the OAuth2 path is lost.
            File.WriteAllText(TOKEN_FILE, JsonConvert.SerializeObject(new TokenContainer { AccessToken = token }, jsonSettings));
            _log.Info("Access token stored to \"token.json\".");
        }

        private static T RunSync<T>(Func<Task<T>> asyncMethod)
        {
            return Task.Run(asyncMethod).GetAwaiter().GetResult();
        }
    }
}
