/*
 * Parses the command line, loads settings.json into the derived program's settings type, points
 * ServiceAgent.Current at the configured service and runs import, export or credentials. Derived
 * programs supply the importer, exporter and credential step by overriding the virtual factories.
 * The defaults throw NotSupportedException, which Start catches and turns into exit code 1. Import
 * and export run inside InSession, so an ISession worker is opened once before the whole batch and
 * closed after it. The exit code is both returned and written to Environment.ExitCode.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using Selletec.ErpLink.Common;
using Selletec.ErpLink.Http;
using Selletec.ErpLink.Json;

namespace Selletec.ErpLink.Contracts
{
    /// <summary>
    /// Starts a program: reads settings.json from the working directory and runs the command
    /// given on the command line.
    /// </summary>
    public abstract class ProgramBase<TSettings> where TSettings : SettingsBase
    {
        private const string SETTINGS_FILE = "settings.json";

        private static readonly ILog _log = Logger.Get<ProgramBase<TSettings>>();

        static ProgramBase()
        {
            // The static constructor runs once per closed generic type, so log4net gets its basic
            // configuration before _log is first used.
            BasicConfigurator.Configure();
        }

        protected TSettings Settings { get; private set; }

        protected virtual IImporter CreateJsonImporter(TSettings settings) => throw new NotSupportedException();

        protected virtual IExporter CreateExporter(ExportSettings exportSettings) => throw new NotSupportedException();

        protected virtual void ObtainCredentials() => throw new NotSupportedException();

        /// <summary>
        /// Runs the command in args and returns the exit code, which is also set as the process's.
        /// </summary>
        /// <param name="offersCredentials">Whether the program offers the "credentials" command.</param>
        public int Start(ImportProgram program, string[] args, bool offersCredentials)
        {
            string command = args.FirstOrDefault();
            string[] names = args.Skip(1).ToArray();
            // import and export need at least one name after the command, while credentials takes
            // none and is accepted only when offersCredentials is true; e.g. args {"export"} gives
            // names.Length 0 and prints the usage, and empty args give a null command.
            bool known = (command == "import" || command == "export") ? names.Length > 0 : command == "credentials" && offersCredentials;
            if (!known)
            {
                Console.WriteLine($"Usage: {program} import FILE...    imports each order file");
                Console.WriteLine($"       {program} export QUERY...   exports products or customers to QUERY.xml");
                if (offersCredentials) Console.WriteLine($"       {program} credentials       obtains the access token");
                // A usage error returns 1 without reading settings.json.
                return Environment.ExitCode = 1;
            }

            try
            {
                // A missing file or bad JSON is caught below and yields exit code 1; Settings must
                // be set before dispatch because Import and Export read it.
                Settings = JsonConvert.DeserializeObject<TSettings>(File.ReadAllText(SETTINGS_FILE));
                // Replaced on every Start, so each run talks to the ServiceUrl of the settings it
                // just read.
                ServiceAgent.Current = new ServiceAgent(Settings.ServiceUrl);

                // The final else can only be credentials, because the check above lets no other
                // command through.
                if (command == "import") Import(names);
                else if (command == "export") Export(names);
                else ObtainCredentials();

                return Environment.ExitCode = 0;
            }
            catch (Exception e)
            {
                // An error in any file or query ends the whole command, so the files or queries
                // after it are not processed.
                _log.Error($"Command \"{command}\" failed.", e);
                return Environment.ExitCode = 1;
            }
        }

        private void Import(string[] files)
        {
            IImporter importer = CreateJsonImporter(Settings);
            InSession(importer, () =>
            {
                foreach (string file in files)
                {
                    // Files are imported in command-line order; a null number means the importer
                    // skipped that order.
                    string orderNumber = importer.Import(File.ReadAllText(file));
                    Console.WriteLine(orderNumber == null ? $"{file}: skipped" : $"{file}: order {orderNumber}");
                }
            });
        }

        private void Export(string[] queries)
        {
            IExporter exporter = CreateExporter(Settings.Export);
            InSession(exporter, () =>
            {
                foreach (string query in queries)
                {
                    // Each name becomes its own ExportQuery; e.g. "export products customers"
                    // calls Export twice.
                    exporter.Export(new ExportQuery { Name = query });
                }
            });
        }

        /// <summary>
        /// Opens the importer or exporter around the work when it is an ISession.
        /// </summary>
        private static void InSession(object worker, Action work)
        {
            // A worker that is not an ISession runs its work with no Open or Close.
            var session = worker as ISession;
            session?.Open();
            try
            {
                work();
            }
            finally
            {
                // Close runs even when the work throws, and the exception still reaches Start's
                // catch.
                session?.Close();
            }
        }
    }
}
