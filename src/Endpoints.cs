using System;

namespace Selletec.ErpLink.Fortnox
{
    /// <summary>
    /// Relative endpoint names resolve against these hosts; the trailing slash on each host is
    /// needed to keep its last path segment.
    /// </summary>
    public class Endpoints
    {
        public static Uri AuthenticationHost => new Uri("https://apps.fortnox.se/oauth-v1/");

        public static Uri ApiHost => new Uri("https://api.fortnox.se/3/");

        public static string Token => "token";

        public static string Customers => "customers";

        public static string Articles => "articles";

        public static string Suppliers => "suppliers";

        public static string Orders => "orders";

        public static string Invoices => "invoices";

        public static string SupplierInvoices => "supplierinvoices";
    }
}
