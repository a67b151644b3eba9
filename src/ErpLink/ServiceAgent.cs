using System;
using System.Net.Http;

namespace Selletec.ErpLink.Http
{
    /// <summary>
    /// The program's link to the shop's service.
    /// </summary>
    public class ServiceAgent
    {
        public static ServiceAgent Current { get; set; }

        private readonly string _serviceUrl;

        public ServiceAgent(string serviceUrl)
        {
            _serviceUrl = serviceUrl;
        }

        public void SaveCustomerNumber(string contactId, string customerNumber)
        {
            throw new NotImplementedException();
        }
    }
}
