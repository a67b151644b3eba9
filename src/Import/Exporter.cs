/*
 * Downloads every article or every customer record from the remote accounting API and writes them
 * as a single XML file through the export upload handler. Export picks the record kind from the
 * query name, then the matching Get method reads the first list page, uses its MetaInformation to
 * request the remaining pages, and turns each list entry into an XML element through a separate
 * detail request. Every request goes through the Client that Open creates, so Open must run before
 * Export and Close afterwards. Requests are spaced by a fixed 20-second pause, and a detail
 * request that throws HttpException is retried once.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.Common;
using System.Xml.Linq;
using System.Threading;
using Newtonsoft.Json;
using System.Net.Http;
using System.Web;
using System.Net.Http.Headers;
using System.Web.Security;
using log4net;
using System.Globalization;
using Newtonsoft.Json.Serialization;

namespace Selletec.ErpLink.Fortnox.Import
{
    #region Exporter Class

    public class Exporter : IExporter, ISession
    {
        #region Constructors ###

        /// <summary>
        /// Only the Account of the given settings is kept. No network connection is made here; the
        /// Client is built later by Open from the account and token.
        /// </summary>
        public Exporter(
            ExportSettings exportSettings,
            Settings settings,
            string accessToken,
            LogLevel logLevel)
        {
            _exportSettings = exportSettings ?? throw new ArgumentNullException(nameof(_exportSettings));
            _account = settings?.Account ?? throw new ArgumentNullException(nameof(settings));
            _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
            _logLevel = logLevel;
        }

        #endregion Constructors ###

        #region IExporter Implementation ###

        /// ************************************************************************
        public void Export(ExportQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            // The name must be non-blank because it both selects the record kind and becomes the
            // output file name.
            if (string.IsNullOrWhiteSpace(query.Name))
            {
                throw new ArgumentNullException(nameof(query.Name));
            }

            // All network requests happen inside GetItems, so SaveFile is reached only after every
            // record has loaded; any exception on the way leaves no file written.
            var items = GetItems(query);

            _log.Info($"Records for export loaded. [Count: \"{items.Count}\" Type: \"{query.Name}\" ]");

            // Records are wrapped in one Root element. The file name uses the query name as given,
            // so "Products" gives "Products.xml" even though matching was case-insensitive.
            ExportQueryExtension.SaveFile(query, new XElement("Root", items), $"{query.Name}{EXPORT_FILE_EXTENSION}", _exportSettings.UploadHandlerName);
        }

        /// ************************************************************************
        private List<XElement> GetItems(ExportQuery query)
        {
            // Matching ignores case, so "Customers" and "customers" both select the customer
            // export.
            switch (query.Name.ToLowerInvariant())
            {
                case PRODUCTS_QUERY:
                    return GetProducts();
                case CUSTOMERS_QUERY:
                    return GetCustomers();
                default:
                    throw new NotSupportedException($"Export query is not supported. [Name: \"{query.Name}\"]");
            }
        }

        /// ************************************************************************
        public void Open()
        {
            // Each call replaces the client with a new one. Verbose logging on the client follows
            // the exporter's log level.
            _client = new Client(_account, _accessToken);
            _client.Verbose = _logLevel == LogLevel.Verbose;
        }

        /// ************************************************************************
        public void Close() => _client.Dispose();

        #endregion IExporter Implementation ###

        #region Private Methods ###

        /// ************************************************************************
        private List<XElement> GetProducts()
        {
            _log.Info("Loading products for export");

            // The first page is requested without a page parameter; its MetaInformation supplies
            // the page count that drives the loop below.
            var response = _client.GetJson(Endpoints.Articles).AsObject();

            var rspInfo = GetResponseInfo(response);
            _log.Info($"Response info. [ProductsCount: \"{rspInfo.Item1}\" PageCount: \"{rspInfo.Item2}\"]");

            var result = new List<XElement>();
            result.AddRange(ConvertArticleResponseToList(response));

            // Example: with @TotalPages = 3, page 1 has already been read, so the loop fetches
            // pages 2 and 3, pausing before each. With 0 or 1 pages the loop does not run.
            for (var page = 2; page <= rspInfo.Item2; page++)
            {
                Thread.Sleep((int)_requestPause.TotalMilliseconds);
                _log.Info($"Processing page {page}");
                response = _client.GetJson(Endpoints.Articles, new Dictionary<string, string>
                {
                    { "page",  page.ToString(CultureInfo.InvariantCulture) }
                }).AsObject();

                result.AddRange(ConvertArticleResponseToList(response));
            }

            // This trailing pause also spaces out whatever request follows once this method
            // returns.
            Thread.Sleep((int)_requestPause.TotalMilliseconds);

            return result;
        }
        /// ************************************************************************
        private List<XElement> ConvertArticleResponseToList(JObject articleResponse)
        {
            var result = new List<XElement>();
            // Every list entry triggers its own detail request in CreateProductXml, so one page of
            // N entries costs N further requests.
            foreach (var item in (JArray)articleResponse["Articles"])
            {
                try
                {
                    result.Add(CreateProductXml(item));
                }
                catch (HttpException)
                {
                    // Only one retry is made: if the second CreateProductXml call throws too, the
                    // exception leaves this method and the whole export stops.
                    if (_logLevel == LogLevel.Verbose)
                    {
                        _log.Debug($"Request failed, will be retried after timeout in {_requestPause.TotalSeconds} seconds");
                    }

                    Thread.Sleep((int)_requestPause.TotalMilliseconds);
                    result.Add(CreateProductXml(item));
                }
            }

            return result;
        }

        /// ************************************************************************
        private List<XElement> GetCustomers()
        {
            _log.Info("Loading customers for export");

            var response = _client.GetJson(Endpoints.Customers).AsObject();

            var rspInfo = GetResponseInfo(response);
            _log.Info($"Response info. [CustomersCount: \"{rspInfo.Item1}\" PageCount: \"{rspInfo.Item2}\"]");

            var result = new List<XElement>();
            result.AddRange(ConvertCustomersResponseToList(response));

            for (var page = 2; page <= rspInfo.Item2; page++)
            {
                Thread.Sleep((int)_requestPause.TotalMilliseconds);
                _log.Info($"Processing page {page}");
                response = _client.GetJson(Endpoints.Customers, new Dictionary<string, string>
                {
                    { "page",  page.ToString(CultureInfo.InvariantCulture) }
                }).AsObject();

                result.AddRange(ConvertCustomersResponseToList(response));
            }

            Thread.Sleep((int)_requestPause.TotalMilliseconds);

            return result;
        }
        /// ************************************************************************
        private List<XElement> ConvertCustomersResponseToList(JObject customerResponse)
        {
            var result = new List<XElement>();
            // This works the same way as the article conversion, but reads the "Customers" array
            // and builds customer elements.
            foreach (var item in (JArray)customerResponse["Customers"])
            {
                try
                {
                    result.Add(CreateCustomerXml(item));
                }
                catch (HttpException)
                {
                    if (_logLevel == LogLevel.Verbose)
                    {
                        _log.Debug($"Request failed, will be retried after timeout in {_requestPause.TotalSeconds} seconds");
                    }

                    // As with articles, the retry happens once, after the full request pause.
                    Thread.Sleep((int)_requestPause.TotalMilliseconds);
                    result.Add(CreateCustomerXml(item));
                }
            }

            return result;
        }

        /// ************************************************************************
        private XElement CreateProductXml(JToken articleItem)
        {
            // The record number is escaped because it becomes a path segment of the detail request.
            var number = Uri.EscapeDataString(articleItem["ArticleNumber"].ToString());
            // The detail response wraps the record in an "Article" property. Its fields, not the
            // list entry's, fill the element.
            var product = _client.GetJson($"{Endpoints.Articles}/{number}").AsObject()["Article"];
            // Child elements appear in this fixed order. A missing property in the detail record
            // stops the whole export through GetItemElement.
            return new XElement("Product",
                GetItemElement("ArticleNumber", product),
                GetItemElement("Active", product),
                GetItemElement("Manufacturer", product),
                GetItemElement("ManufacturerArticleNumber", product),
                GetItemElement("PurchasePrice", product),
                GetItemElement("SalesPrice", product),
                GetItemElement("FreightCost", product),
                GetItemElement("OtherCost", product),
                GetItemElement("QuantityInStock", product),
                GetItemElement("ReservedQuantity", product),
                GetItemElement("StockPlace", product),
                GetItemElement("StockValue", product),
                GetItemElement("SupplierName", product),
                GetItemElement("SupplierNumber", product),
                GetItemElement("Unit", product),
                GetItemElement("VAT", product));
        }
        /// ************************************************************************
        private XElement CreateCustomerXml(JToken customerItem)
        {
            var number = Uri.EscapeDataString(customerItem["CustomerNumber"].ToString());
            // The detail response wraps the record in a "Customer" property.
            var customer = _client.GetJson($"{Endpoints.Customers}/{number}").AsObject()["Customer"];
            return new XElement("Customer",
                GetItemElement("CustomerNumber", customer),
                GetItemElement("Active", customer),
                GetItemElement("Name", customer),
                GetItemElement("CountryCode", customer),
                GetItemElement("ZipCode", customer),
                GetItemElement("City", customer),
                GetItemElement("Address1", customer),
                GetItemElement("Address2", customer),
                GetItemElement("Email", customer),
                GetItemElement("OrganisationNumber", customer),
                GetItemElement("OurReference", customer),
                GetItemElement("Currency", customer),
                GetItemElement("Phone1", customer),
                GetItemElement("Phone2", customer),
                GetItemElement("Type", customer),
                GetItemElement("Email", customer),
                GetItemElement("DeliveryName", customer),
                GetItemElement("DeliveryCountryCode", customer),
                GetItemElement("DeliveryCity", customer),
                GetItemElement("DeliveryAddress1", customer),
                GetItemElement("DeliveryAddress2", customer),
                GetItemElement("DeliveryPhone1", customer),
                GetItemElement("DeliveryPhone2", customer),
                GetItemElement("DeliveryZipCode", customer));
        }
        /// ************************************************************************
        private XElement GetItemElement(string propertyName, JToken item)
        {
            // A null result here means the property is absent altogether. A property whose JSON
            // value is null still passes this check.
            var element = item[propertyName];
            if (element == null)
            {
                throw new InvalidOperationException($"Record does not contains necessary property. [ PropertyName: \"{propertyName}\"]");
            }
            // A JSON null converts to a null string, and XElement ignores null content, so such a
            // property becomes an empty element.
            return new XElement(propertyName, (string)element);
        }
        /// ************************************************************************
        private Tuple<int, int> GetResponseInfo(JObject response)
        {
            // Paging data is read from the attribute-style keys "@TotalPages" and
            // "@TotalResources" under MetaInformation.
            var metaInfo = response["MetaInformation"];
            int totalPages = metaInfo["@TotalPages"].ToObject<int>();

            // Item1 holds the total record count and is only logged; Item2 holds the page count
            // that limits the paging loops.
            return new Tuple<int, int>(metaInfo["@TotalResources"].ToObject<int>(), totalPages);
        }

        #endregion Private Methods ###

        #region Private Fields ###

        private const string EXPORT_FILE_EXTENSION = ".xml";
        private const string PRODUCTS_QUERY = "products";
        private const string CUSTOMERS_QUERY = "customers";

        private static readonly log4net.ILog _log = Logger.Get<Importer>();
        private readonly ExportSettings _exportSettings;
        private readonly AccountSettings _account;
        private readonly string _accessToken;
        private Client _client;
        /// <summary>
        /// This one pause is shared by the gaps between pages, the trailing pause and the wait
        /// before a retry.
        /// </summary>
        private static readonly TimeSpan _requestPause = TimeSpan.FromSeconds(20);
        private readonly LogLevel _logLevel;

        #endregion Private Fields ###
    }

    #endregion Exporter Class
}
