using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.Common
{
    /// <summary>
    /// What the base program itself reads from settings.json.
    /// </summary>
    public class SettingsBase
    {
        /// <summary>
        /// The shop's service that ServiceAgent talks to.
        /// </summary>
        public string ServiceUrl { get; set; }

        public ExportSettings Export { get; set; }
    }
}
