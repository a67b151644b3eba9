/*
 * Checks which exception type Response.AsException returns for each HTTP status and how its
 * message starts. For example, 408 and 504 both give a TimeoutException, while 429 gives an
 * HttpException that keeps the code.
 */
using System;
using System.Net;
using System.Web;
using Xunit;

namespace Selletec.ErpLink.Fortnox.Tests
{
    public class ResponseTests
    {
        [Fact]
        public void AsExceptionMapsEachStatusToItsException()
        {
            // Only the status code is set on the response.
            Exception For(int status) => new Response { StatusCode = (HttpStatusCode)status }.AsException();

            Assert.StartsWith("Request is not authorized.", Assert.IsType<InvalidOperationException>(For(401)).Message);
            Assert.StartsWith("Request failed.", Assert.IsType<InvalidOperationException>(For(400)).Message);
            Assert.StartsWith("Request failed.", Assert.IsType<InvalidOperationException>(For(502)).Message);
            Assert.IsType<TimeoutException>(For(408));
            Assert.IsType<TimeoutException>(For(504));
            Assert.Equal(429, Assert.IsType<HttpException>(For(429)).GetHttpCode());
            Assert.StartsWith("Service was unable to process the request.", Assert.IsType<InvalidOperationException>(For(500)).Message);
        }
    }
}
