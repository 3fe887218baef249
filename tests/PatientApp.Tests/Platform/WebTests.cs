/*
 * Starts a TCP listener on a free loopback port that accepts connections but never replies. It
 * checks that a request with a 300 ms timeout and one retry ends as ServerUnavailable well under
 * five seconds and raises the shared failure count.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Cytebex.Services.Platform.Web;
using Xunit;

namespace Tests.Platform
{
    public class WebTests
    {
        [Fact]
        public async System.Threading.Tasks.Task ServerThatDoesNotAnswerWithinTheTimeoutIsUnavailable()
        {
            // Takes the connection and never answers.
            var silentServer = new TcpListener(IPAddress.Loopback, 0);
            silentServer.Start();
            try
            {
                // Port 0 made the system pick a free port, read back here from the bound endpoint.
                var url = new Uri($"http://localhost:{((IPEndPoint)silentServer.LocalEndpoint).Port}/validate");

                var stopwatch = Stopwatch.StartNew();
                var response = await Web.SharedInstance.ExecuteAsync<object>(HttpMethod.Get, url, CancellationToken.None, TimeSpan.FromMilliseconds(300), retryCount: 1);

                Assert.Equal(ResponseStatus.ServerUnavailable, response.ResponseStatus);
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5), "the request's own timeout, not the 20 s default, ends the wait");
                // The count lives on the shared instance, so only a nonzero value is asserted, not
                // an exact one.
                Assert.True(Web.SharedInstance.ServerFailureCount > 0);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                silentServer.Stop();
            }
        }
    }
}
