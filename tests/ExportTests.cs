/*
 * Runs the export command end to end against the local Fortnox API and service that StandInTest
 * starts, after an import has created the data and stored a token. One test checks that
 * products.xml holds articles from every list page and the element order of a product. Another
 * checks that customers.xml is also uploaded to the configured handler. A third checks that an
 * unknown query fails without writing a file.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selletec.ErpLink.Fortnox.Tests
{
    /// <summary>
    /// Each export pauses 20 seconds after each list page.
    /// </summary>
    public class ExportTests : StandInTest
    {
        /// <summary>
        /// Imports the sample order, which makes customer 1 and articles 1 and 2, and a token.
        /// </summary>
        private void ImportSampleOrder(string uploadHandlerName = "")
        {
            // The upload handler name is written to the Export section of settings.json, which the
            // later export run reads again.
            WriteSettings("", uploadHandlerName);
            Assert.Equal(0, Run("", "import", SampleOrder));
        }

        [Fact]
        public void ProductsExportReadsAllPages()
        {
            ImportSampleOrder();
            using (Client client = ApiClient())
            {
                // Adds a third article through the API, which is started with a page size of 2, so
                // the export must read a second page.
                client.CreateObject(Endpoints.Articles, JObject.Parse("{ \"Article\": { \"ArticleNumber\": \"A 3\", \"Manufacturer\": \"Lerverk\", \"VAT\": 25 } }"));
            }

            Assert.Equal(0, Run("", "export", "products"));

            XElement[] products = XElement.Load("products.xml").Elements("Product").ToArray();
            // Three articles span two pages of two; if only the first page were read, "A 3" would
            // be missing.
            Assert.Equal(new[] { "1", "2", "A 3" }, products.Select(product => (string)product.Element("ArticleNumber")));
            // Checks both the names of the exported elements and their order for one product.
            Assert.Equal(new[]
            {
                "ArticleNumber", "Active", "Manufacturer", "ManufacturerArticleNumber", "PurchasePrice", "SalesPrice", "FreightCost", "OtherCost",
                "QuantityInStock", "ReservedQuantity", "StockPlace", "StockValue", "SupplierName", "SupplierNumber", "Unit", "VAT"
            }, products[2].Elements().Select(element => element.Name.LocalName));
            Assert.Equal("Lerverk", (string)products[2].Element("Manufacturer"));
            Assert.Equal("25", (string)products[2].Element("VAT"));
            Assert.Equal("SKU-2", (string)products[1].Element("ManufacturerArticleNumber"));
        }

        [Fact]
        public void CustomersExportIsUploadedToTheHandler()
        {
            ImportSampleOrder("customers-handler");
            using (Client client = ApiClient())
            {
                client.CreateObject(Endpoints.Customers, JObject.Parse("{ \"Customer\": { \"CustomerNumber\": \"K 1\", \"Name\": \"Olle Ek\", \"City\": \"Malmö\" } }"));
            }

            Assert.Equal(0, Run("", "export", "customers"));

            XElement[] customers = XElement.Load("customers.xml").Elements("Customer").ToArray();
            Assert.Equal(new[] { "Anna Berg", "Olle Ek" }, customers.Select(customer => (string)customer.Element("Name")));
            Assert.Equal("Malmö", (string)customers[1].Element("City"));
            Assert.Equal("K 1", (string)customers[1].Element("CustomerNumber"));
            // The uploaded content must equal the saved file, because SaveFile reads the file back
            // after saving it and sends that text.
            Assert.Equal(File.ReadAllText("customers.xml"), (string)ReadFromService("uploads/customers-handler/customers.xml")["content"]);
        }

        [Fact]
        public void UnsupportedQueryWritesNoFile()
        {
            WriteSettings("");

            // An unsupported query fails the run with exit code 1.
            Assert.Equal(1, Run("", "export", "orders"));

            Assert.Contains("Export query is not supported", Output.ToString());
            Assert.False(File.Exists("orders.xml"));
        }
    }
}
