using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selletec.ErpLink.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selletec.ErpLink.Fortnox.Tests
{
    /// <summary>
    /// Starts the stand-ins in stubs/ for one test, on the ports that App.config and the settings
    /// name, and runs the program in a folder of the test's own.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected const string ServiceUrl = "http://127.0.0.1:8081/";

        private readonly List<Process> _standIns = new List<Process>();
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly TextWriter _previousOut = Console.Out;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected StandInTest()
        {
            StartStandIn("fortnox.py", $"--port {Endpoints.ApiHost.Port} --client-id client --client-secret secret --authorization-code code --page-size 2");
            StartStandIn("service.py", $"--port {new Uri(ServiceUrl).Port}");

            Environment.CurrentDirectory = Directory.CreateDirectory(_folder).FullName;
        }

        /// <summary>
        /// The repository's root folder, which holds stubs/ and samples/.
        /// </summary>
        protected static string Root { get; } = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// The README's example order.
        /// </summary>
        protected static string SampleOrder { get; } = Path.Combine(Root, "samples", "order.json");

        protected StringWriter Output { get; } = new StringWriter();

        protected void WriteSettings(string clientId, string uploadHandlerName = "")
        {
            File.WriteAllText("settings.json", JsonConvert.SerializeObject(new
            {
                Account = new { ClientId = clientId, ClientSecret = "secret", AuthorizationCode = "code" },
                ServiceUrl,
                Export = new { UploadHandlerName = uploadHandlerName }
            }));
        }

        /// <summary>
        /// Runs the program as Main does, with input as what is typed at its prompts.
        /// </summary>
        protected int Run(string input, params string[] args)
        {
            Console.SetOut(Output);
            Console.SetIn(new StringReader(input));
            return new Program().Start(ImportProgram.Fortnox, args, true);
        }

        protected TokenContainer ReadToken() => JsonConvert.DeserializeObject<TokenContainer>(File.ReadAllText("token.json"));

        /// <summary>
        /// Follows the link that "credentials" prints, as the browser does, and returns the code.
        /// </summary>
        protected string ObtainAuthorizationCode()
        {
            Uri link = new Authorization(new AccountSettings { ClientId = "client" }).GetUrlToObtainAuthorizationCode();
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                Uri location = client.GetAsync(link).Result.Headers.Location;
                return HttpUtility.ParseQueryString(location.Query)["code"];
            }
        }

        /// <summary>
        /// A client of the stand-in with the token that the program stored, to set up and read back
        /// what the tests need.
        /// </summary>
        protected Client ApiClient() => new Client(new AccountSettings { ClientSecret = "secret" }, ReadToken().AccessToken);

        protected JObject ReadFromService(string path)
        {
            using (var client = new HttpClient())
            {
                return JObject.Parse(client.GetStringAsync(ServiceUrl + path).Result);
            }
        }

        private static string FindRoot(string folder) => Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder));

        private void StartStandIn(string script, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", script)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _standIns.Add(process);
            process.BeginErrorReadLine();
            process.StandardOutput.ReadLine(); // it says that it listens
        }

        public void Dispose()
        {
            foreach (Process process in _standIns)
            {
                process.Kill();
                process.WaitForExit();
            }

            Console.SetOut(_previousOut);
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_folder, true);
            Environment.ExitCode = 0;
        }
    }
}
