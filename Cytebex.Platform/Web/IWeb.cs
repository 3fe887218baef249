using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Cytebex.Platform.Web
{
    /// <summary>
    /// Pins and the client certificate are first set in Initialize and can later be changed one at
    /// a time.
    /// </summary>
    public interface IWeb
    {
        /// <summary>
        /// Count of failures on a per-operation basis.
        /// </summary>
        int ServerFailureCount { get; set; }

        void Initialize(List<PinnedCertificate> pinnedCertificates, X509Certificate certificate);
        /// <summary>
        /// Clears client certificates only; pinned certificates are set through their own methods.
        /// </summary>
        void ClearClientCertificates();
        void AddPinnedCertificate(PinnedCertificate pinnedCertificate);
        void SetClientCertificate(X509Certificate certificate);
        /// <summary>
        /// maxDelay is optional and may be left null.
        /// </summary>
        Task<HttpResponseMessage> PingAsync(HttpMethod httpMethod, CancellationToken cancellationToken, TimeSpan? maxDelay = null);

        /// <summary>
        /// Executes a web operation against a server using HTTP protocol and returns a deserialized object.
        /// </summary>
        /// <typeparam name="T">Response type expected from service.</typeparam>
        /// <param name="httpMethod">HTTP protocol operation, e.g. GET, POST, PUT, DELETE, PATCH, etc. Defaults to GET.</param>
        /// <param name="url">URL for service.</param>
        /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
        /// <param name="timeout">Timeout represents a time-out for the Web API operation call.</param>
        /// <param name="headers">HTTP headers for request which should contain 'Version: <value>' header.</param>
        /// <param name="content">The content of the POST or PUT HTTP Request. Defaults to NULL.</param>
        /// <param name="retryCount">Count of retries allowed for operation before sending an error event.</param>
        /// <returns>Deserialized object of the specified type.</returns>
        Task<WebResponse<T>> ExecuteAsync<T>(HttpMethod httpMethod, Uri url, CancellationToken cancellationToken, TimeSpan timeout,
            NameValueCollection headers = null, HttpContent content = null, int retryCount = 3) where T : class;

        /// <summary>
        /// Creates a URL from REST service url and parameters.
        /// </summary>
        /// <param name="url">REST service URL.</param>
        /// <returns>URL string with query parameters (url-encoded).</returns>
        string BuildUrl(string url, KeyValuePair<string, string>[] queryParameters);

        void ClearBrowserCache();

        string LocalUrl();

        /// <summary>
        /// Lets callers tell platform web failures apart from other exceptions without knowing
        /// platform exception types.
        /// </summary>
        bool IsPlatformWebException(Exception ex);
    }
}
