/*
 * Declares the HTTP layer with pinning by URL. Initialize takes one dictionary of pinned URLs and
 * one with renewal keys, and AddUrlwithRenewedPublicKeyHash adds a renewed public key hash for a
 * URL later. PingAsync returns the raw HttpResponseMessage, while ExecuteAsync wraps a typed
 * result in WebResponse. Both take a timeout and a cancellation token and retry three times by
 * default.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace Cytebex.Services.Platform.Web;

public enum ResponseStatus
{
    Successful,
    Error,
    ServerUnavailable,
    NetworkUnavailable,
    Canceled,
    InternalServerError
}

public interface IWeb
{
    /// <summary>
    /// This can be set as well as read, so callers can reset or adjust the count.
    /// </summary>
    int ServerFailureCount { get; set; }
    void Initialize(Dictionary<string, string> pinnedUrls, Dictionary<string, string> pinnedUrlswithRenewalKeys);
    void AddUrlwithRenewedPublicKeyHash(string url, string publicKeyHash);
    Task<HttpResponseMessage> PingAsync(HttpMethod httpMethod,
                                     Uri url,
                                     CancellationToken cancellationToken,
                                     TimeSpan timeout,
                                     int retryCount = 3,
                                     TimeSpan? maxDelay = null);
    Task<WebResponse<T>> ExecuteAsync<T>(HttpMethod httpMethod,
                                                Uri url,
                                                CancellationToken cancellationToken,
                                                TimeSpan timeout,
                                                NameValueCollection headers = null,
                                                HttpContent content = null,
                                                int retryCount = 3) where T : class;
    string BuildUrl(string url, KeyValuePair<string, string>[] queryParameters);
    void ClearBrowserCache();
    string LocalUrl();
    bool IsPlatformWebException(Exception ex);
}
