using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Android.Webkit;
using Javax.Net.Ssl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Event;
using Cytebex.Platform.Logging;
using Uri = System.Uri;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Cytebex.Platform.Web;

public class Web : IWeb
{
    /// <summary>
    /// With PublicationOnly, racing threads may each run the constructor, but only one instance is
    /// ever published to callers.
    /// </summary>
    private static Lazy<IWeb> instance = new Lazy<IWeb>(() => new Web(), LazyThreadSafetyMode.PublicationOnly);
    public static IWeb SharedInstance => instance.Value;

    public const int InfiniteRetries = -1;

    /// <summary>
    /// HTTP/HTTPS response codes that should be retried instead of failing immediately.
    /// Ref: https://www.w3.org/Protocols/HTTP/HTRESP.html
    /// </summary>
    private readonly HashSet<HttpStatusCode> retriableResponseCodes = new HashSet<HttpStatusCode>()
    {
        HttpStatusCode.InternalServerError, // Used when there is an uncaught exception on the server
        HttpStatusCode.RequestTimeout,
        HttpStatusCode.BadGateway,          // Used when the server is restarting
        HttpStatusCode.ServiceUnavailable,  // Used when the server is under heavy load; or sometimes it's because the server is starting
        HttpStatusCode.GatewayTimeout,      // Used when the server dependency has timed out
    };

    private readonly HttpClient httpClient;
    private SocketsHttpHandler httpClientHandler;
    private Dictionary<string, string> pinnedUrls;
    private readonly object certificateUpdateLock = new object();

    private volatile int _serverFailureCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="Web"/> class.
    /// </summary>
    private Web()
    {
        var sslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = ValidateServerCertificate,
            ClientCertificates = new X509CertificateCollection()
        };


        this.httpClientHandler = new SocketsHttpHandler
        {
            SslOptions = sslOptions
        };

        var timeoutHandler = new TimeoutHandler
        {
            InnerHandler = httpClientHandler
        };

        this.httpClient = new HttpClient(timeoutHandler)
        {
            Timeout = TimeSpan.FromMinutes(1.0)
        };

        // The same validator is also set process-wide on ServicePointManager, so HttpWebRequest
        // traffic in the app is checked against the same pins.
        ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
    }

    public void Initialize(List<PinnedCertificate> pinnedCertificates, X509Certificate certificate)
    {
        var pinnedUrls = new Dictionary<string, string>();
        foreach (var certPin in pinnedCertificates)
        {
            // When two entries share a domain, the one that comes later wins.
            pinnedUrls[certPin.Domain] = certPin.PublicKeyHash;
        }

        // The whole map is replaced at once, so pins added earlier through AddPinnedCertificate
        // are dropped. AddPinnedCertificate relies on Initialize having run first, because until
        // then pinnedUrls is null.
        this.pinnedUrls = pinnedUrls;

        this.SetClientCertificate(certificate);
    }

    public void ClearClientCertificates()
    {
        lock (this.certificateUpdateLock)
        {
            this.httpClientHandler.SslOptions.ClientCertificates.Clear();
            Log.Debug(LogEnum.P0458);
        }
    }

    public void AddPinnedCertificate(PinnedCertificate pinnedCertificate)
    {
        if (pinnedCertificate != null && !string.IsNullOrEmpty(pinnedCertificate.Domain) && !string.IsNullOrEmpty(pinnedCertificate.PublicKeyHash))
        {
            this.pinnedUrls[pinnedCertificate.Domain] = pinnedCertificate.PublicKeyHash;
            Log.Info(LogEnum.P0287, args: new object[] { pinnedCertificate.Domain, pinnedCertificate.PublicKeyHash });
        }
    }

    public void SetClientCertificate(X509Certificate certificate)
    {
        // A null certificate is ignored, which leaves any certificate already set in place.
        if (certificate != null)
        {
            lock (this.certificateUpdateLock)
            {
                // Slot zero holds the one client certificate in use. The collection is never grown
                // past one entry here, so the selection callback can always return index zero.
                if (this.httpClientHandler.SslOptions.ClientCertificates.Count == 0)
                {
                    this.httpClientHandler.SslOptions.ClientCertificates.Add(certificate);
                }
                else
                {
                    // Giving the underlying system the option for loading a certificate from a file will cause it to load new certificates from that file every time we handle an incoming request.
                    // These new instances of the certificate will have a different SerialNumber from the one we want to use, thus causing our pinning validation to fail.
                    this.httpClientHandler.SslOptions.ClientCertificates[0] = certificate;
                }
                Log.Debug(LogEnum.P0457, args: new object[] { certificate });

                // The callback reads the collection under the same lock used by the writers, so a
                // handshake always sees either the old certificate or the new one in slot zero,
                // never a half-updated collection.
                this.httpClientHandler.SslOptions.LocalCertificateSelectionCallback = (sender, targetHost, localCertificates, remoteCertificate, acceptableIssuers) =>
                {
                    lock (this.certificateUpdateLock)
                    {
                        X509CertificateCollection certificateCollection = this.httpClientHandler.SslOptions.ClientCertificates;
                        return certificateCollection.Count > 0 ? certificateCollection[0] : null;
                    }
                };
            }
        }
    }

    public int ServerFailureCount
    {
        get { return this._serverFailureCount; }
        set { this._serverFailureCount = value; }
    }

    /// <summary>
    /// Asynchronous verification that there is a connection to the connectivity URL in the remote
    /// platform configuration. Uses an exponential backoff strategy for lower network traffic.
    /// </summary>
    /// <param name="httpMethod">Http Method</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/> to cancel a running task.</param>
    /// <param name="maxDelay">Maximum time to wait between retries. Defaults to 60 seconds.</param>
    public async Task<HttpResponseMessage> PingAsync(HttpMethod httpMethod, CancellationToken cancellationToken, TimeSpan? maxDelay = null)
    {
        maxDelay ??= TimeSpan.FromMinutes(1);

        var remotePlatformConfigData = Data.Repository.Get<Data.IRemotePlatformConfigDAO>().RemotePlatformConfigData;

        // Time in milliseconds for the first delay
        long delay = remotePlatformConfigData.ConnectivityCheckInitialDelay;
        int attemptCount = 0;
        var retryCount = remotePlatformConfigData.ConnectivityCheckRetryCount;

        // InfiniteRetries (-1) keeps pinging until the token is cancelled or a request gets any
        // HTTP response at all. A retry count of 0 returns RequestTimeout without sending
        // anything.
        while (retryCount == InfiniteRetries || attemptCount < retryCount)
        {
            if (remotePlatformConfigData.ConnectivityCheckURI == null)
            {
                Log.Debug(LogEnum.P0439);
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var uri = remotePlatformConfigData.ConnectivityCheckURI;
            var timeout = TimeSpan.FromSeconds((int)remotePlatformConfigData.ConnectivityCheckTimeout);

            // The retry count and URI are read again from the same config object on each pass, so
            // a change made to that object while this loop runs takes effect on the next attempt.
            retryCount = remotePlatformConfigData.ConnectivityCheckRetryCount;
            Log.Debug(LogEnum.P0438, args: new object[] { uri });

            if (cancellationToken.IsCancellationRequested) break;

            attemptCount++;
            var pingRequest = new HttpRequestMessage(httpMethod, uri);
            // SetTimeout is an extension that is not shown; the TimeoutHandler wrapped around the
            // socket handler is what applies the per-request timeout, while the client-wide one
            // minute below stays the outer limit.
            pingRequest.SetTimeout(timeout);

            try
            {
                // Any response is returned as it is, including an error status; only a thrown
                // exception leads to a retry.
                return await this.httpClient.SendAsync(pingRequest, cancellationToken);
            }
            catch (Exception err)
            {
                Log.Error(LogEnum.P0259, args: new object[] { err.Message });
                Cytebex.Platform.Common.ServiceLocator.ServiceUtil.Get<IEvent>().Publish<ConnectivityStatusChangedEvent, Cytebex.Platform.Configuration.ConnectivityStatusChangedEventArgs>(
                        new Cytebex.Platform.Configuration.ConnectivityStatusChangedEventArgs(
                            Cytebex.Platform.Configuration.ConnectivityStatus.Connected,
                            Cytebex.Platform.Common.ServiceLocator.ServiceUtil.Get<Cytebex.Platform.Configuration.IConfiguration>().ConnectionProfiles));
            }

            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                // The wait is cut short when the token is cancelled. The swallowed exception falls
                // through to the loop condition, and the loop then exits at the cancellation check
                // on its next pass, returning RequestTimeout rather than throwing.
                await Task.Delay((int)delay, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }

            //Determine next delay
            if (delay < maxDelay?.TotalMilliseconds)
            {
                delay *= 2;

                if (delay > maxDelay?.TotalMilliseconds)
                {
                    delay = (int)maxDelay?.TotalMilliseconds;
                }
            }
        }

        return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
    }

    /// <summary>
    /// Executes an HTTP request to the specified URI passed with HTTP Get method.
    /// </summary>
    /// <typeparam name="T">Type of <see cref="WebResponse{T}"/>.</typeparam>
    /// <param name="httpMethod">Http Method</param>
    /// <param name="url">Uri to make the http request to.</param>
    /// <param name="cancellationToken">The <see cref="CancellationTokenSource"/> containing the cancellation token.</param>
    /// <param name="timeout">Timeout for the HttpRequestMessage in seconds.</param>
    /// <param name="headers">The headers to be included in the request</param>
    /// <param name="content">The request content to include in the body of the request.</param>
    /// <param name="retryCount">The retry count to wait for the response</param>
    public async Task<WebResponse<T>> ExecuteAsync<T>(HttpMethod httpMethod, Uri url, CancellationToken cancellationToken, TimeSpan timeout, NameValueCollection headers = null, HttpContent content = null, int retryCount = 3)
        where T : class
    {        
        WebResponse<T> dataResponse = null;
        int attempts = 1;

        Log.Debug(LogEnum.P0470, args: new object[] { timeout, retryCount });

        // With the default retryCount of 3 the loop runs attempts 1, 2 and 3. A retryCount of 0 or
        // less sends nothing and leaves dataResponse null, which is counted below as a server
        // failure.
        while (attempts < retryCount + 1)
        {
            // A new HttpRequestMessage is built on every pass because HttpClient will not send the
            // same message instance twice.
            var request = new HttpRequestMessage(httpMethod, url);
            request.SetTimeout(timeout);

            try
            {
                // Any URL containing "invalid.invalid" fails at once with a name-resolution error,
                // so it ends up as ServerUnavailable in the HttpRequestException handler without
                // touching the network.
                if ((request.RequestUri.OriginalString != null)
                    && request.RequestUri.OriginalString.Contains("invalid.invalid"))
                {
                    throw new HttpRequestException("An error occurred while sending the request ---> System.Net.WebException: Error: NameResolutionFailure");
                }

                if (headers != null)
                {
                    foreach (var key in headers.AllKeys)
                    {
                        request.Headers.Add(key, headers[key]);
                    }
                }

                // The same content instance is attached on every attempt, and the request is not
                // disposed here.
                request.Content = content;

                Log.Info(LogEnum.P0254, args: new object[] { request.ToString() });

                using (HttpResponseMessage httpResponse = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // Process and return successful status codes
                    if (httpResponse.IsSuccessStatusCode)
                    {
                        Log.Verify(LogEnum.P0113, args: new object[] { request.ToString() });
                        dataResponse = await this.ProcessSuccessfulResponse<T>(httpResponse).ConfigureAwait(false);
                        break;
                    }

                    // When we want to check response of request when we got failure response.
                    var errStatusCode = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Log.Info(LogEnum.P0080, args: new object[] { attempts, errStatusCode, httpResponse });
                    Log.Verify(LogEnum.P0114);
                    dataResponse = new WebResponse<T>(ResponseStatus.Error, default(T), httpResponse.StatusCode);

                    // Produce laptime log if we get InternalServerError
                    if (httpResponse.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        Log.Info(LogEnum.C0789);
                    }

                    // If a status code returned from the server is not a codes we should retry immediately then we're done
                    if (!this.retriableResponseCodes.Contains(httpResponse.StatusCode))
                    {
                        break;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                Log.Error(LogEnum.P0101, args: new object[] { attempts, request, ex.Message, ex.StackTrace });

                //For HttpClient exception checks for NameResolutionFailure- The server name or address could not be resolved
                if ((ex.InnerException != null && ex.InnerException.HResult == -2146233088)
                    || ((request.RequestUri.OriginalString != null) && request.RequestUri.OriginalString.Contains("invalid.invalid")))
                {
                    dataResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, default(T), HttpStatusCode.Unused);
                }
                else
                {
                    dataResponse = new WebResponse<T>(ResponseStatus.NetworkUnavailable, default(T), HttpStatusCode.Unused);
                }
            }
            catch (TimeoutException)
            {
                Log.Error(LogEnum.P0102, args: new object[] { attempts, request });
                dataResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, default(T), HttpStatusCode.Unused);
            }
            catch (OperationCanceledException)
            {
                Log.Info(LogEnum.P0261);
                dataResponse = new WebResponse<T>(ResponseStatus.Canceled, default(T), HttpStatusCode.Unused);
                break;
            }
            catch (WebException ex)
            {
                Log.Error(LogEnum.P0101, args: new object[] { attempts, request, ex.Message, ex.StackTrace });
                if (ex.InnerException != null)
                {
                    Log.Error(LogEnum.P0207, args: new object[] { ex.InnerException.HResult });
                }
                if (ex.Response != null)
                {
                    Log.Error(LogEnum.P0209, args: new object[] { ex.Response });
                }
                Log.Error(LogEnum.P0208, args: new object[] { ex.Status });
                dataResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, default(T), HttpStatusCode.Unused);
            }
            catch (InvalidOperationException ex)
            {
                Log.Error(LogEnum.P0101, args: new object[] { attempts, request, ex.Message, ex.StackTrace });
                if (ex.InnerException != null)
                {
                    Log.Error(LogEnum.P0207, args: new object[] { ex.InnerException.HResult });
                }
                Log.Error(LogEnum.P0211, args: new object[] { ex.HResult });
                Log.Error(LogEnum.P0212, args: new object[] { ex.Message });
                Log.Error(LogEnum.P0210, args: new object[] { ex.StackTrace });
                dataResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, default(T), HttpStatusCode.Unused);
            }
            catch (Exception ex) when (IsPlatformWebException(ex))
            {
                Log.Error(LogEnum.P0101, args: new object[] { attempts, request, ex.Message, ex.StackTrace });
                if (ex.InnerException != null)
                {
                    Log.Error(LogEnum.P0207, args: new object[] { ex.InnerException.HResult });
                }
                Log.Error(LogEnum.P0211, args: new object[] { ex.HResult });
                Log.Error(LogEnum.P0212, args: new object[] { ex.Message });
                Log.Error(LogEnum.P0210, args: new object[] { ex.StackTrace });
                dataResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, default(T), HttpStatusCode.Unused);
            }
            attempts++;
        }

        // No response, ServerUnavailable, NetworkUnavailable or an Error with 401 each add one to
        // the failure count. Every other outcome, including Canceled and other error codes, resets
        // the count to zero.
        if (dataResponse == null ||
            dataResponse != null && dataResponse.ResponseStatus == ResponseStatus.NetworkUnavailable ||
            dataResponse != null && dataResponse.ResponseStatus == ResponseStatus.ServerUnavailable ||
            (dataResponse != null && dataResponse.ResponseStatus == ResponseStatus.Error && dataResponse != null && dataResponse.ResponseCode == HttpStatusCode.Unauthorized))
        {
            this.IncrementServerFailureCount();
        }
        else
        {
            this.ClearServerFailureCount();
        }

        Log.Info(LogEnum.C0613, args: new object[] { this.ServerFailureCount });

        return dataResponse;
    }

    /// <summary>
    /// Build an URL with the passed url and query parameters.
    /// </summary>
    /// <param name="url">Url to append query parameters to.</param>
    /// <param name="queryParameters">Query parameters to be encoded and appended to URL</param>
    /// <returns>New url with the query parameters encoded and appended to the originally passed URL.</returns>
    public string BuildUrl(string url, KeyValuePair<string, string>[] queryParameters = null)
    {
        UriBuilder uriBuilder = new UriBuilder(url);
        if (queryParameters?.Length > 0)
        {
            var query = "";
            using (var content = new FormUrlEncodedContent(queryParameters))
            {
                // This blocks on .Result; it is usually harmless only because
                // FormUrlEncodedContent already holds its bytes in memory. The query is
                // form-encoded, so spaces become '+'.
                query = content.ReadAsStringAsync().Result;
            }
            // Setting Query replaces any query string the url already had.
            uriBuilder.Query = query;
        }
        return uriBuilder.ToString();
    }

    /// <summary>
    /// Process a successful HttpResponse
    /// </summary>
    /// <typeparam name="T">Type of <see cref="WebResponse{T}"/>.</typeparam>
    /// <param name="httpResponse">Used to access properties of HTTP responses</param>
    private async Task<WebResponse<T>> ProcessSuccessfulResponse<T>(HttpResponseMessage httpResponse)
        where T : class
    {
        try
        {
            WebResponse<T> webResponse;
            // Disposing the response content here means that an HttpContent result must be copied
            // into a new stream first, or the caller would be handed a disposed body.
            using (HttpContent msgContent = httpResponse.Content)
            {
                // When the caller wants HttpContent, create new HttpContent, containing downloaded content from response, to caller via WebResponse
                if (typeof(T) == typeof(HttpContent))
                {
                    var responseContent = await msgContent.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var content = new StreamContent(new MemoryStream(responseContent));
                    webResponse = new WebResponse<T>(ResponseStatus.Successful, content as T, httpResponse.StatusCode);
                }
                else
                {
                    var stringContent = await msgContent.ReadAsStringAsync().ConfigureAwait(false);
                    Log.Info(LogEnum.P0051, args: new object[] { stringContent });

                    if (typeof(T) == typeof(string))
                    {
                        webResponse = new WebResponse<T>(ResponseStatus.Successful, stringContent as T, httpResponse.StatusCode);
                    }
                    else
                    {
                        // Parsing with JObject requires the body to be a JSON object. A top-level
                        // array or malformed text throws JsonReaderException and produces an Error
                        // result. Member-level errors are logged and skipped, so the affected
                        // fields keep their default values.
                        var data = JsonConvert.DeserializeObject<T>(JObject.Parse(stringContent).ToString(),
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                MissingMemberHandling = MissingMemberHandling.Ignore,
                                Error = (sender, errorEventArgs) =>
                                {
                                    Log.Error(LogEnum.P0052, args: new object[] { errorEventArgs.CurrentObject });
                                    errorEventArgs.ErrorContext.Handled = true;
                                },
                            });

                        webResponse = new WebResponse<T>(ResponseStatus.Successful, data, httpResponse.StatusCode);
                        Log.Info(LogEnum.P0079, args: new object[] { data });
                    }
                }
            }
            return webResponse;
        }
        catch (JsonReaderException)
        {
            //Considering that configuration is the only request to the datacenter that is not encrypted
            return new WebResponse<T>(ResponseStatus.Error, default(T), httpResponse.StatusCode);
        }
    }

    private void IncrementServerFailureCount()
    {
        // This increment is a read followed by a write, not an atomic operation, so concurrent
        // requests that fail together can lose counts even though the field is volatile.
        ServerFailureCount++;
        Log.Verify(LogEnum.C0545, args: new object[] { ServerFailureCount });
    }

    private void ClearServerFailureCount()
    {
        if (ServerFailureCount > 0)
        {
            ServerFailureCount = 0;
            Log.Verify(LogEnum.C0546, args: new object[] { ServerFailureCount });
        }
    }

    /// <summary>
    /// Used as the handler for certificate validation.  This will be called after the operating system verifies that the certificate is signed by a trusted authority.
    /// </summary>
    /// <returns>Returns true for a pinned URL only if the public key matches the pinned hash and the certificate is within its validity dates; for any other URL, true only if there were no SSL policy errors.</returns>
    /// <param name="sender">The Web HttpWebRequest or the SSL HttpRequestMessage.</param>
    /// <param name="certificate">The certificate that the certificate validation needs to validate.</param>
    /// <param name="chain">The X509 certificate chain returned from the internet.</param>
    /// <param name="sslPolicyErrors">The SSL policy errors if any.</param>
    private bool ValidateServerCertificate(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        string url = null;
        if (sender is HttpWebRequest httpWebRequest)
        {
            url = httpWebRequest.RequestUri.AbsoluteUri;
        }
        else if (sender is HttpRequestMessage httpRequestMessage)
        {
            url = httpRequestMessage.RequestUri.AbsoluteUri;
        }
        else if (sender is string senderStr)
        {
            url = senderStr;
        }
        else if (sender is SslStream sslStream)
        {
            url = sslStream.TargetHostName;
        }

        if (certificate != null && url != null)
        {
            //Get the public key hash for the current URL from the Asset Manifest Data
            var publicKeyHash = PinForUrl(this.pinnedUrls, url);

            Log.Debug(LogEnum.P0335, args: new object[] { url, chain?.ChainElements?.Count ?? 0, sslPolicyErrors, publicKeyHash });

            if (publicKeyHash != null)
            {
                //Compare the public key hash sent by the server with the hash retrieved from the Asset Manifest
                var publicKeyHashString = CertificateSubjectPublicKeyInfoHash(certificate);
                bool result = true;
                // SSL policy errors reject the certificate unless it is self-issued, meaning its
                // Issuer equals its Subject. A self-signed pinned certificate can pass on its key
                // hash and dates alone.
                if (string.IsNullOrEmpty(certificate.Issuer) ||
                    string.IsNullOrEmpty(certificate.Subject) ||
                    string.Compare(certificate.Issuer, certificate.Subject, StringComparison.InvariantCulture) != 0)
                {
                    if (sslPolicyErrors != SslPolicyErrors.None)
                    {
                        result = false;
                        Log.Error(LogEnum.P0434, args: new object[] { sslPolicyErrors });
                    }
                }
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
                var dt = cert.NotBefore;
                var dt2 = cert.NotAfter;
                // The validity window is checked against local time, since NotBefore and NotAfter
                // are local DateTime values.
                var dtNow = DateTime.Now;
                var isValidDate = (dt <= dtNow && dt2 >= dtNow); // true if certificate valid date
                if (!isValidDate)
                {
                    Log.Error(LogEnum.P0433, args: new object[] { dtNow, ((DateTimeOffset)dt).ToUnixTimeSeconds(), ((DateTimeOffset)dt2).ToUnixTimeSeconds() });
                }

                // A pinned host passes only when all three checks hold: the key hash matches, the
                // certificate is within its dates, and there is no chain error, apart from the
                // self-issued exception above. If hashing fails the hash is null, so the
                // comparison is false.
                var matches = publicKeyHash.Equals(publicKeyHashString, StringComparison.InvariantCulture) && isValidDate && result;

                Log.Info(LogEnum.P0220, args: new object[] { matches, publicKeyHashString, "Original" });
                return matches;
            }
        }
        else
        {
            Log.Error(LogEnum.P0337, args: new object[] { url, chain?.ChainElements?.Count ?? 0, sslPolicyErrors, certificate });
        }

        // Anything else - return true only if there were no errors at all
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    private string PinForUrl(IDictionary<string, string> pinnedUrlsDictionary, string url)
    {
        if (url == null || pinnedUrlsDictionary == null)
        {
            return null;
        }

        //clean up url string to remove https:// and everything after the .com/.net/etc to get the domain (ex subdomain.example.com)
        url = url.Replace("https://", string.Empty);
        var slashIndex = url.IndexOf('/');
        if (slashIndex != -1)
        {
            url = url.Substring(0, slashIndex);
        }

        // If the domain is not found, the hash stays null, which means the host is not pinned.
        pinnedUrlsDictionary.TryGetValue(url, out var publicKeyHash);
        return publicKeyHash;
    }

    private string CertificateSubjectPublicKeyInfoHash(X509Certificate certificate)
    {
        try
        {
            X509CertificateParser parser = new X509CertificateParser();
            using (var memoryStream = new MemoryStream(certificate.GetRawCertData()))
            {
                using (var sha256Managed = new System.Security.Cryptography.SHA256Managed())
                {
                    //Parse the certificate with BouncyCastle since the certificate could contain extended characters in Subject fields and .net 4.5 does not support these extended chars
                    var subjectPublicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(parser.ReadCertificate(memoryStream).GetPublicKey());
                    return sha256Managed.ComputeHash(subjectPublicKeyInfo.GetEncoded()).Base64Encode();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(LogEnum.P0279, args: new object[] { ex.Message, ex.StackTrace });
        }

        return null;
    }

    public void ClearBrowserCache()
    {
        //delete cookies
        CookieManager.Instance.RemoveAllCookie();
        //delete WebStorage data
        WebStorage.Instance.DeleteAllData();
    }

    public string LocalUrl()
    {
        return "file:///android_asset";
    }

    /// <summary>
    /// Checks if the exception is a PlatformWebException.
    /// </summary>
    /// <param name="ex">The exception to check.</param>
    /// <returns>True if the exception is a PlatformWebException, false otherwise.</returns>
    public bool IsPlatformWebException(Exception ex)
    {
        bool isPlatformWebException = false;

        // This test passes only when the exception's runtime type is SSLHandshakeException or a
        // base type of it. It is not a subclass check.
        if (ex.GetType().IsAssignableFrom(typeof(SSLHandshakeException)))
        {
            isPlatformWebException = true;
        }

        return isPlatformWebException;
    }
}
