using System.IO;
using System.Xml.Linq;
using Selletec.ErpLink.Http;

namespace Selletec.ErpLink.Contracts
{
    public enum ImportProgram
    {
        Fortnox
    }

    public enum LogLevel
    {
        Development,
        Verbose
    }

    public interface IExporter
    {
        void Export(ExportQuery query);
    }

    public class ExportQuery
    {
        /// <summary>
        /// What to export, as given on the command line, e.g. "products".
        /// </summary>
        public string Name { get; set; }
    }

    public class ExportSettings
    {
        public string UploadHandlerName { get; set; }
    }

    public static class ExportQueryExtension
    {
        /// <summary>
        /// Writes the document to fileName in the working directory and, when uploadHandlerName is
        /// set, hands the file to that upload handler of the shop's service.
        /// </summary>
        public static void SaveFile(this ExportQuery query, XElement document, string fileName, string uploadHandlerName)
        {
            document.Save(fileName);
            if (!string.IsNullOrEmpty(uploadHandlerName))
            {
                ServiceAgent.Current.UploadFile(uploadHandlerName, fileName, File.ReadAllText(fileName));
            }
        }
    }
}
