using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Selletec.ErpLink.Http
{
    /// <summary>
    /// The program's link to the shop's service at Settings.ServiceUrl, which needs its trailing
    /// slash: JSON over HTTP.
    /// </summary>
    public class ServiceAgent
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        private readonly string _serviceUrl;

        public ServiceAgent(string serviceUrl)
        {
            _serviceUrl = serviceUrl;
        }

        public static ServiceAgent Current { get; set; }

        /// <summary>
        /// Sends the Fortnox customer number of a shop contact, so that the contact's next order
        /// comes with it.
        /// </summary>
        public void SaveCustomerNumber(string contactId, string customerNumber)
        {
            Put($"contacts/{Uri.EscapeDataString(contactId)}/customer-number", new { contactId, customerNumber });
        }

        /// <summary>
        /// Hands an exported file to the service's upload handler of that name.
        /// </summary>
        public void UploadFile(string uploadHandlerName, string fileName, string content)
        {
            Put($"uploads/{Uri.EscapeDataString(uploadHandlerName)}/{Uri.EscapeDataString(fileName)}", new { uploadHandlerName, fileName, content });
        }

        /// <summary>
        /// Throws when the service refuses the request.
        /// </summary>
        private void Put(string path, object data)
        {
            var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            Uri uri = new Uri(new Uri(_serviceUrl), path);

            using (HttpResponseMessage response = Task.Run(() => _httpClient.PutAsync(uri, content)).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
