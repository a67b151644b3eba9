/*
 * Imports one order, given as JSON, into a remote API through a Client session that Open creates
 * and Close disposes, so calls must go Open, Import, then Close. Import reads the flags, then
 * checks any existing remote order and may stop early. Otherwise it resolves or creates the
 * customer, substitutes template variables, resolves or creates each article, and finally creates
 * or updates the order. The per-import ImportContext carries the customer number and the map from
 * incoming article keys to remote article numbers between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Selletec.ErpLink.Http;

namespace Selletec.ErpLink.Fortnox
{
    public class Importer : Json.IImporter, ISession
    {
        /// <summary>
        /// ProcessVariables stores the resolved customer number under this bracketed key, because
        /// variable names are looked up in bracketed form.
        /// </summary>
        private const string CUSTOMER_NUMBER_VARIABLE = "[customer_number]";

        private static readonly log4net.ILog _log = Logger.Get<Importer>();

        private readonly AccountSettings _account;
        private readonly string _accessToken;
        /// <summary>
        /// Null until Open runs, so an Import that reaches a remote call before Open fails there.
        /// </summary>
        private Client _client;
        /// <summary>
        /// A new context is created for each import that passes the allowImport check, so article
        /// mappings never carry over between imports.
        /// </summary>
        private ImportContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="Importer"/> class.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public Importer(Settings settings, string accessToken)
        {
            // A null settings and a settings object without an Account both raise the same
            // ArgumentNullException naming settings.
            var account = settings?.Account;
            if (account == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _account = account;
            _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
        }
        public void Open()
        {
            _client = new Client(_account, _accessToken)
            {
                Verbose = true
            };
        }
        /// <summary>
        /// Open must have been called first, or _client is still null here.
        /// </summary>
        public void Close()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Import order from JSON string.
        /// </summary>
        /// <param name="orderJson"></param>
        /// <returns>Number of the created or existing order. null if order import is skipped</returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public string Import(string orderJson)
        {
            _log.Info("Starting new order import");

            // An empty string is also reported as ArgumentNullException, not as a format error.
            if (string.IsNullOrEmpty(orderJson))
            {
                throw new ArgumentNullException(nameof(orderJson));
            }

            // JObject.Parse throws if the text is not valid JSON or its root is not an object.
            var data = JObject.Parse(orderJson);

            var velrozaOrderNumber = data.Value<string>("velrozaOrderNumber");

            _log.Info("Start import velroza order #" + velrozaOrderNumber);

            // A missing flags node or allowImport value counts as true, so only an explicit false
            // skips the import and returns null.
            if (!GetAllowImportOrder(data))
            {
                _log.Info("Order import is skipped, see 'allowImport' condition in mapping template. [Reason: \""
                          + GetSkipImportReason(data) + "\"]");
                return null;
            }


            _context = new ImportContext();
            var existedOrderId = data.Value<string>("fortnoxOrderNumber");
            // An empty or whitespace order number yields null, so every later step takes the
            // create path.
            var existedSalesOrder = GetSalesOrder(existedOrderId);
            // Each of the three skip checks returns the existing number without touching the
            // customer, the articles or the order.
            if (existedSalesOrder != null && existedSalesOrder["Order"].Value<bool>("Cancelled"))
            {
                _log.Info("Sales order import is skipped, order already imported and marked as cancelled. Cancelled order is not updating. [ExistedOrderNumber: "
                          + existedOrderId + "]");
                return existedOrderId;
            }

            if (existedSalesOrder != null && existedSalesOrder["Order"].Value<int>("InvoiceReference") > 0)
            {
                _log.Info("Sales order import is skipped, invoice has been generated for the order. [ExistedOrderNumber: "
                          + existedOrderId + "]");
                return existedOrderId;
            }

            // Rows are compared before their article numbers are mapped; this is fine because
            // NecessaryUpdateOrder only checks whether article numbers are blank.
            if (existedSalesOrder != null && !NecessaryUpdateOrder(existedSalesOrder["Order"], data["Order"]))
            {
                _log.Info("Sales order import is skipped, order already imported, update is not necessary. [ExistedOrderNumber: "
                          + existedOrderId + "]");
                return existedOrderId;
            }


            // If this stored number differs from the one finally resolved, ImportCustomer saves
            // the new one through SaveCustomerNumber.
            var storedCustomerNumber = data.Value<string>("customerNumber");
            var contactId = GetContactId(data);
            ImportCustomer(data, data["Customer"], storedCustomerNumber, contactId);

            // This must follow ImportCustomer, because the customer number variable takes
            // _context.CustomerCode. It also runs before the article and order steps, so they read
            // the substituted values.
            ProcessVariables(data);


            // Articles must be resolved before ImportSalesOrder, because ProcessOrderArticles
            // looks every row's article number up in _context.ArticleNumber.
            ImportArticles(data);
            _log.Info("Import sales order.");
            return ImportSalesOrder(data, existedSalesOrder, existedOrderId);
        }

        private void ProcessVariables(JObject orderData)
        {
            // Each property of "variables" becomes a case-insensitive key wrapped in brackets. For
            // example, {"customer_number": null} gives the key "[customer_number]". Two names
            // differing only in case make ToDictionary throw.
            var variables = orderData["variables"]?.Cast<JProperty>().ToDictionary(x => "[" + x.Name + "]", x => x.Value, StringComparer.OrdinalIgnoreCase);
            
            if (variables == null)
            {
                throw new InvalidOperationException("Variables are not found");
            }

            // The template must declare customer_number even though its value is always
            // overwritten on the next line.
            CheckVariableExists(CUSTOMER_NUMBER_VARIABLE, variables);
            variables[CUSTOMER_NUMBER_VARIABLE] = _context.CustomerCode;


            ReplaceVariables(orderData, variables);
        }

        private void CheckVariableExists(string variableName, Dictionary<string, JToken> variables)
        {
            if (variables == null)
            {
                throw new ArgumentNullException(nameof(variables));
            }

            if (!variables.ContainsKey(variableName))
            {
                throw new InvalidOperationException("Variable is not declared. [VariableName: \"" + variableName + "\" SectionName: \"variables\"]");
            }
        }

        /// <summary>
        /// Resolves the customer number into _context.CustomerCode: it fetches by the stored number
        /// when one is given and otherwise creates the customer.
        /// </summary>
        private void ImportCustomer(JObject orderData, JToken customerData, string storedCustomerNumber, string contactId)
        {
            if (customerData == null)
            {
                throw new InvalidOperationException("Customer node id not found.");
            }

            // A blank stored number skips the lookup entirely and creates a new customer.
            dynamic existingCustomer = string.IsNullOrWhiteSpace(storedCustomerNumber) ?
                null : _client.GetJson(Endpoints.Customers, storedCustomerNumber);

            if (existingCustomer == null)
            {
                // customerData.Parent is the "Customer" property, so the request body is
                // {"Customer": {...}}.
                existingCustomer = _client.CreateObject(Endpoints.Customers, new JObject(customerData.Parent));
                _context.CustomerCode = existingCustomer["Customer"].Value<string>("CustomerNumber");
                _log.Info("Customer imported [CustomerNumber: \"" + _context.CustomerCode + "\"]");
            }
            else
            {
                var customer = existingCustomer["Customer"];
                // The update is addressed by the stored number. CustomerCode is read from the
                // fetched record, not from the update response.
                UpdateCustomer(orderData, customer, storedCustomerNumber);
                _context.CustomerCode = customer.Value<string>("CustomerNumber");
                _log.Info("Using code of existing customer [CustomerNumber: \"" + _context.CustomerCode + "\"]");
            }

            if (string.IsNullOrWhiteSpace(_context.CustomerCode))
            {
                throw new InvalidOperationException("Not found code of imported or existed customer.");
            }

            // This also covers a new customer created when no number was stored, since null never
            // equals the created number.
            if (storedCustomerNumber != _context.CustomerCode)
            {
                SaveCustomerNumber(contactId, _context.CustomerCode);
            }
        }

        /// <summary>
        /// Sends the UpdateCustomer node only when it exists and at least one of its own fields
        /// differs from the existing customer.
        /// </summary>
        private void UpdateCustomer(JObject orderData, JToken existingCustomer, string storedCustomerNumber)
        {
            var updateCustomer = orderData["UpdateCustomer"];
            if (updateCustomer != null && NecessaryToUpdate((JObject)existingCustomer, (JObject)updateCustomer))
            {
                var customerData = new JObject
                {
                    ["Customer"] = updateCustomer
                };

                _log.Info("Updating customer");
                _client.UpdateObject(Endpoints.Customers, customerData, storedCustomerNumber);
            }
        }

        /// <summary>
        /// Maps each entry of the articles array to a remote article number, creating articles that
        /// are not found. The key is either ArticleNumber or ManufacturerArticleNumber, depending
        /// on the useSkuArticleNumber flag.
        /// </summary>
        private void ImportArticles(JObject orderData)
        {
            var articles = orderData["articles"];
            
            if (articles == null)
            {
                throw new InvalidOperationException("Articles node is not found.");
            }

            var useSkuArticleNumber = GetUseSkuArticleNumber(orderData);
            _log.Info($"Use sku as article number: {useSkuArticleNumber}");

            foreach (var articleData in (JArray)articles)
            {
                // UpdateArticle is removed so that a create request carries only the article
                // fields. The local variable still holds the removed token for a later update.
                var updateArticle = articleData["UpdateArticle"];
                if (updateArticle != null)
                {
                    ((JObject)articleData).Remove("UpdateArticle");
                }


                var articleApi = articleData["Article"];

                // For example, with the flag false, an article whose ManufacturerArticleNumber is
                // "ABC" is searched by manufacturer number, and "ABC" is mapped to the remote
                // ArticleNumber found or created.
                var key = useSkuArticleNumber ? "ArticleNumber" : "ManufacturerArticleNumber";
                var brandSku = articleApi.Value<string>(key);
                // A key repeated later in the same import is neither looked up again nor updated
                // again.
                if (!_context.ArticleNumber.ContainsKey(brandSku))
                {
                    var existedArticle = useSkuArticleNumber ? GetArticleByNumber(brandSku) : GetArticleBySku(brandSku);
                    var articleImported = false;

                    if (existedArticle == null)
                    {
                        articleImported = true;
                        existedArticle = _client.CreateObject(Endpoints.Articles, articleData)["Article"];
                        _log.Info("Article imported. [BrandSku: \"" + brandSku
                                  + "\" ]: FortnoxArticleNumber: \"" + existedArticle.Value<string>("ArticleNumber") + "\"");
                    }

                    var value = existedArticle.Value<string>("ArticleNumber");

                    // Only articles that already existed are updated; a newly created one was
                    // built from the current data.
                    if (!articleImported && updateArticle != null)
                    {
                        UpdateArticle(value, (JObject)existedArticle, (JObject)updateArticle);
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        throw new InvalidOperationException("Not found article number value.");
                    }

                    if (!_context.ArticleNumber.ContainsKey(brandSku))
                    {
                        _context.ArticleNumber.Add(brandSku, value);
                    }
                }
            }
        }

        private void UpdateArticle(string articleNumber, JObject existingArticle, JObject articleUpdate)
        {
            if (!NecessaryToUpdate(existingArticle, articleUpdate))
            {
                return;
            }

            var data = new JObject
            {
                ["Article"] = articleUpdate
            };
            _log.Info("Updating article '" + articleNumber + "'");
            _client.UpdateObject(Endpoints.Articles, data, articleNumber);
        }

        /// <summary>
        /// Lists the articles filtered by manufacturer number, then fetches each candidate in full
        /// and returns the first whose ManufacturerArticleNumber matches ignoring case. Each
        /// candidate costs one extra request.
        /// </summary>
        private JToken GetArticleBySku(string brandSku)
        {
            var articles = (JArray)_client.GetJson(Endpoints.Articles, new Dictionary<string, string>
            {
                {"manufacturerarticlenumber", brandSku}
            }).AsObject()["Articles"];
            foreach (var articlesItem in articles.Children())
            {
                if (articlesItem == null)
                {
                    return null;
                }

                var articleNumber = articlesItem.Value<string>("ArticleNumber");
                _log.Info("Getting article. [ArticleNumber: \"" + articleNumber + "\"]");

                // The article number is escaped because it forms part of the request path.
                var result = _client.GetJson(Endpoints.Articles + "/" + Uri.EscapeDataString(articleNumber)).AsObject()["Article"];
                var manufacturerArticleNumber = result.Value<string>("ManufacturerArticleNumber");
                if (brandSku.Equals(manufacturerArticleNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns only an entry whose ArticleNumber equals the requested number ignoring case;
        /// other entries in the filtered list are ignored.
        /// </summary>
        private JToken GetArticleByNumber(string articleNumber)
        {
            var articles = (JArray)_client.GetJson(Endpoints.Articles, new Dictionary<string, string>
            {
                {"articlenumber", articleNumber}
            }).AsObject()["Articles"];
            foreach (var articlesItem in articles.Children())
            {
                var value = articlesItem.Value<string>("ArticleNumber");
                if (articleNumber.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    return articlesItem;
                }
            }

            return null;
        }

        private string ImportSalesOrder(JToken orderData, JToken existedSalesOrder, string fortnoxOrderNumber)
        {
            // Rewrites row article numbers in place on orderData, so both the update path and the
            // create path send the mapped numbers.
            ProcessOrderArticles(orderData["Order"]);

            if (existedSalesOrder != null)
            {
                // An update takes two requests: first a deep copy with empty OrderRows clears the
                // rows, then the full order is sent. The deep clone keeps orderData's own rows
                // intact.
                var clearedOrder = orderData.DeepClone()["Order"];

                clearedOrder["OrderRows"] = new JArray();

                _client.UpdateObject(Endpoints.Orders, new JObject(clearedOrder.Parent),
                    fortnoxOrderNumber);

                _client.UpdateObject(Endpoints.Orders, new JObject(orderData["Order"].Parent),
                    fortnoxOrderNumber);

                _log.Info("Sales order updated. [ExistedOrderNumber: " + fortnoxOrderNumber + "]");
                return fortnoxOrderNumber;
            }

            // The DocumentNumber of the created order is the value Import returns.
            var sales = _client.CreateObject(Endpoints.Orders, new JObject(orderData["Order"].Parent))["Order"];
            var salesOrderId = sales.Value<string>("DocumentNumber");

            if (string.IsNullOrWhiteSpace(salesOrderId))
            {
                throw new InvalidOperationException("Not found id of imported order.");
            }

            _log.Info("Order imported[ FortnoxOrderNumber: \"" + salesOrderId + "\"]");

            return salesOrderId;
        }

        /// <summary>
        /// Reports a change when the row counts differ, or when a row at the same position, with a
        /// blank article number on either side, has a different description ignoring case. Rows
        /// where both sides have article numbers count as equal whatever their other fields. For
        /// example, existing [A, "Shipping"] against incoming [B, "shipping"] gives false.
        /// </summary>
        private bool NecessaryUpdateOrder(JToken existedOrder, JToken currentOrder)
        {
            var existedOrderRows = (JArray)existedOrder["OrderRows"];
            var currentOrderRows = (JArray)currentOrder["OrderRows"];

            if (existedOrderRows.Count != currentOrderRows.Count)
            {
                return true;
            }

            for (var i = 0; i < existedOrderRows.Count; i++)
            {
                var existedRow = existedOrderRows[i];
                var currentRow = currentOrderRows[i];

                var existedArticleNumber = existedRow.Value<string>("ArticleNumber");
                var currentArticleNumber = currentRow.Value<string>("ArticleNumber");

                // If both rows are articles, row 'Description' field would be ignored
                if (string.IsNullOrWhiteSpace(existedArticleNumber) || string.IsNullOrWhiteSpace(currentArticleNumber))
                {
                    var existedDescription = existedRow.Value<string>("Description");
                    var currentDescription = currentRow.Value<string>("Description");
                    if (string.Compare(existedDescription, currentDescription, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the remote order document, or null without any request when the number is blank.
        /// </summary>
        private JToken GetSalesOrder(string documentNumber)
        {
            if (string.IsNullOrWhiteSpace(documentNumber))
            {
                return null;
            }

            return (JToken)_client.GetJson(Endpoints.Orders, documentNumber);
        }

        /// <summary>
        /// Rows with a blank article number, such as text rows, are left unchanged. Any other row's
        /// number must already be a key in the article map, or the indexer fails.
        /// </summary>
        private void ProcessOrderArticles(JToken data)
        {
            foreach (var item in (JArray)data["OrderRows"])
            {
                var brandSku = item.Value<string>("ArticleNumber");
                if (!string.IsNullOrWhiteSpace(brandSku))
                {
                    item["ArticleNumber"] = _context.ArticleNumber[brandSku];
                }
            }
        }

        /// <summary>
        /// Copies only the update object's keys from the existing object, then deep-compares the
        /// two. Fields present only on the existing object are ignored, and an absent field
        /// compares as JSON null. For example, existing {Name:"A", City:"X"} against the update
        /// {Name:"A"} gives false.
        /// </summary>
        private static bool NecessaryToUpdate(JObject existingObject, JObject updateObject)
        {
            var adjustedExistingObject = new JObject();
            foreach (var item in updateObject)
            {
                adjustedExistingObject[item.Key] = existingObject[item.Key];
            }
            return !JToken.DeepEquals(adjustedExistingObject, updateObject);
        }

        /// <summary>
        /// Nothing is saved when the contact id is empty, which includes a missing saveCustomer
        /// flag.
        /// </summary>
        private static void SaveCustomerNumber(string contactId, string customerNumber)
        {
            if (string.IsNullOrEmpty(contactId) || string.IsNullOrEmpty(customerNumber))
            {
                return;
            }
            ServiceAgent.Current.SaveCustomerNumber(contactId, customerNumber);
        }
        
        /// <summary>
        /// Walks the JSON tree recursively and replaces any property value that is a string exactly
        /// equal to a variable key, ignoring case, with that variable's token. Strings that only
        /// contain a key, or bare strings inside arrays, stay unchanged. For example,
        /// "CustomerNumber": "[CUSTOMER_NUMBER]" becomes the resolved customer number.
        /// </summary>
        private static void ReplaceVariables(IEnumerable<JToken> tokens, IDictionary<string, JToken> variables)
        {
            if (variables == null)
            {
                return;
            }

            foreach (var token in tokens)
            {
                if (token is JObject || token is JArray)
                {
                    ReplaceVariables(token, variables);
                    continue;
                }

                var jProperty = token as JProperty;
                if (jProperty == null)
                {
                    continue;
                }

                if (jProperty.Value is JObject || jProperty.Value is JArray)
                {
                    ReplaceVariables(jProperty.Value, variables);
                    continue;
                }

                var variableName = (jProperty.Value as JValue)?.Value as string;

                JToken variableValue;
                if (variableName != null && variables.TryGetValue(variableName, out variableValue))
                {
                    jProperty.Value = variableValue;
                }
            }
        }

        /// <summary>
        /// A missing flag means true, so the ArticleNumber field is used as the key.
        /// </summary>
        private static bool GetUseSkuArticleNumber(JObject data)
        {
            var useSkuArticleNumber = data["flags"]?.Value<bool?>("useSkuArticleNumber");
            return useSkuArticleNumber ?? true;
        }

        /// <summary>
        /// Used only in the skip log message; it is empty when not given.
        /// </summary>
        private static string GetSkipImportReason(JObject data)
        {
            return data["flags"]?.Value<string>("skipImportReason") ?? string.Empty;
        }
        private static bool GetAllowImportOrder(JObject data)
        {
            var allowImport = data["flags"]?.Value<bool?>("allowImport");
            return allowImport ?? true;
        }

        /// <summary>
        /// Returns null when flags or saveCustomer is absent, and SaveCustomerNumber then does
        /// nothing.
        /// </summary>
        private static string GetContactId(JObject data)
        {
            return data["flags"]?.Value<string>("saveCustomer");
        }
    }
}
