/*
 * Imports the sample order, or edited copies of it, through the import command, then reads back
 * what the local Fortnox API and the service hold. One test covers a first import that creates the
 * customer, articles and order and saves the customer number on the contact; another covers a
 * stored customer number that is not found. Others cover re-imports that skip, update or leave an
 * order, and orders that are refused or malformed. Each test writes settings with an empty client
 * id and edits _order in place, so later steps see earlier edits.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Selletec.ErpLink.Fortnox.Tests
{
    public class ImportTests : StandInTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from an unedited copy
        /// of the sample order.
        /// </summary>
        private readonly JObject _order = JObject.Parse(File.ReadAllText(SampleOrder));

        public ImportTests()
        {
            WriteSettings("");
        }

        private int Import(JToken order)
        {
            // Always the same file name, so the output checked is "order.json: ...".
            File.WriteAllText("order.json", order.ToString());
            return Run("", "import", "order.json");
        }

        /// <summary>
        /// The record under its root, such as "Order".
        /// </summary>
        private JToken Get(Client client, string path, string key) => ((JObject)client.GetJson(path, key)).First.First;

        [Fact]
        public void NewOrderCreatesCustomerArticlesAndOrder()
        {
            Assert.Equal(0, Import(_order));

            Assert.Contains("order.json: order 1", Output.ToString());
            using (Client client = ApiClient())
            {
                JToken order = Get(client, Endpoints.Orders, "1");
                Assert.Equal("1", (string)order["CustomerNumber"]);
                // Rows 1 and 3 share article 1, and the fourth row, the gift wrapping, has no
                // article.
                Assert.Equal(new[] { "1", "2", "1", null }, order["OrderRows"].Select(row => (string)row["ArticleNumber"]));
                Assert.Equal("Gift wrapping", (string)order["OrderRows"][3]["Description"]);
                Assert.Equal(2, client.GetJson(Endpoints.Articles).AsObject()["Articles"].Count());
                Assert.Equal("SKU-2", (string)Get(client, Endpoints.Articles, "2")["ManufacturerArticleNumber"]);
            }

            // The service keeps what SaveCustomerNumber sent for the order's contact.
            Assert.Equal("1", (string)ReadFromService("contacts/contact-1/customer-number")["customerNumber"]);
        }

        [Fact]
        public void CustomerNotFoundByStoredNumberIsCreatedAndItsNumberSaved()
        {
            // A customer number that the API does not know; the import still succeeds, and the
            // number saved is 1, that of the newly created customer.
            _order["customerNumber"] = "9";

            Assert.Equal(0, Import(_order));

            Assert.Equal("1", (string)ReadFromService("contacts/contact-1/customer-number")["customerNumber"]);
        }

        [Fact]
        public void ImportedOrderIsSkippedUnchanged_UpdatedChanged_LeftCancelledOrInvoiced()
        {
            Import(_order);
            // Marks the order as already imported as order 1 for customer 1, so later imports
            // compare instead of creating.
            _order["fortnoxOrderNumber"] = "1";
            _order["customerNumber"] = "1";

            // An unchanged re-import is reported as not needing an update and still prints order
            // 1.
            Assert.Equal(0, Import(_order));
            Assert.Contains("update is not necessary", Output.ToString());
            Assert.Contains("order.json: order 1", Output.ToString());

            // The first change edits a row and article 2, the second edits the row again and the
            // customer. The expected result is two order updates, one customer update, and an
            // update of article 2 but none of article 1.
            _order["Order"]["OrderRows"][3]["Description"] = "Gift wrapping, red";
            _order["articles"][1]["UpdateArticle"]["Description"] = "Deep plate";
            Assert.Equal(0, Import(_order));
            _order["Order"]["OrderRows"][3]["Description"] = "Gift wrapping, blue";
            _order["UpdateCustomer"]["Name"] = "Anna Berg-Lind";
            Assert.Equal(0, Import(_order));

            string output = Output.ToString();
            Assert.Equal(2, output.Split('\n').Count(line => line.Contains("Sales order updated.")));
            Assert.Equal(1, output.Split('\n').Count(line => line.Contains("Updating customer")));
            Assert.Contains("Updating article '2'", output);
            Assert.DoesNotContain("Updating article '1'", output);
            using (Client client = ApiClient())
            {
                JToken order = Get(client, Endpoints.Orders, "1");
                Assert.Equal(new[] { null, null, null, "Gift wrapping, blue" }, order["OrderRows"].Select(row => (string)row["Description"]));
                Assert.Equal("Anna Berg-Lind", (string)Get(client, Endpoints.Customers, "1")["Name"]);
                Assert.Equal("Deep plate", (string)Get(client, Endpoints.Articles, "2")["Description"]);
                Assert.Equal(2, client.GetJson(Endpoints.Articles).AsObject()["Articles"].Count());

                _order["Order"]["OrderRows"][3]["Description"] = "Gift wrapping, green";
                // Once the order is cancelled, and again once it is invoiced, it is left as it
                // was: the row keeps "Gift wrapping, blue" despite the green edit.
                client.UpdateObject(Endpoints.Orders, JObject.Parse("{ \"Order\": { \"Cancelled\": true } }"), "1");
                Assert.Equal(0, Import(_order));
                client.UpdateObject(Endpoints.Orders, JObject.Parse("{ \"Order\": { \"Cancelled\": false, \"InvoiceReference\": 7 } }"), "1");
                Assert.Equal(0, Import(_order));
                Assert.Equal("Gift wrapping, blue", (string)Get(client, Endpoints.Orders, "1")["OrderRows"][3]["Description"]);
            }

            Assert.Contains("marked as cancelled", Output.ToString());
            Assert.Contains("invoice has been generated", Output.ToString());
        }

        [Fact]
        public void OrderNotAllowed_WithoutVariables_OrEmptyIsNotImported()
        {
            // A refused order still exits with 0, printing its reason and "skipped".
            _order["flags"]["allowImport"] = false;
            _order["flags"]["skipImportReason"] = "Paid by invoice";
            Assert.Equal(0, Import(_order));
            Assert.Contains("[Reason: \"Paid by invoice\"]", Output.ToString());
            Assert.Contains("order.json: skipped", Output.ToString());

            _order["flags"]["allowImport"] = true;
            // Without variables the import throws, so the run exits with 1.
            _order.Remove("variables");
            Assert.Equal(1, Import(_order));
            Assert.Contains("Variables are not found", Output.ToString());

            // An empty order file also fails with 1, and the logged error names
            // ArgumentNullException.
            File.WriteAllText("empty.json", "");
            Assert.Equal(1, Run("", "import", "empty.json"));
            Assert.Contains("ArgumentNullException", Output.ToString());
        }
    }
}
