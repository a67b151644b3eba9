using System;
using System.Configuration;

namespace Selletec.ErpLink.Fortnox
{
    /// <summary>
    /// Relative endpoint names resolve against these hosts; the trailing slash on each host is
    /// needed to keep its last path segment. The appSettings keys "Fortnox.AuthenticationHost" and
    /// "Fortnox.ApiHost" replace them, e.g. to talk to a stand-in.
    /// </summary>
    public class Endpoints
    {
        // Read once: under Mono, the first use of System.Web's HttpUtility hides the appSettings.
        private static readonly string _authenticationHost = ConfigurationManager.AppSettings["Fortnox.AuthenticationHost"] ?? "https://apps.fortnox.se/oauth-v1/";
        private static readonly string _apiHost = ConfigurationManager.AppSettings["Fortnox.ApiHost"] ?? "https://api.fortnox.se/3/";

        public static Uri AuthenticationHost => new Uri(_authenticationHost);

        public static Uri ApiHost => new Uri(_apiHost);

        public static string Token => "token";

        public static string Customers => "customers";

        public static string Articles => "articles";

        public static string Suppliers => "suppliers";

        public static string Orders => "orders";

        public static string Invoices => "invoices";

        public static string SupplierInvoices => "supplierinvoices";
    }
}
