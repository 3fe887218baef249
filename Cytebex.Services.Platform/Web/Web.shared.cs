/*
 * Sends HTTP requests on Android through one shared HttpClient, and adds per-request timeouts,
 * retries, JSON decoding of replies and public-key pinning of server certificates. Callers get the
 * single instance through SharedInstance and call Initialize with the pinned hosts. They then use
 * ExecuteAsync for typed calls, PingAsync for reachability probes and BuildUrl to form query
 * strings. Every request passes through TimeoutHandler, which turns an expired per-request timeout
 * into a TimeoutException, and then through a handler whose certificate callback compares a
 * SHA-256 hash of the server's SubjectPublicKeyInfo with the host's original pin and, if that
 * fails, with a renewal pin. ExecuteAsync maps statuses and exceptions to a ResponseStatus and
 * keeps a shared count of calls in a row that ended in a network or server failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Android.Webkit;
using Javax.Net.Ssl;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Cytebex.Services.Platform.Web
{
    /// <summary>
    /// Holds the shared client, the two pin tables and the failure counter; all of it lives on the
    /// one instance reached through SharedInstance, so every caller sees the same pins and the same
    /// count.
    /// </summary>
    public class Web : IWeb
    {
        /// <summary>
        /// Passed as retryCount to PingAsync, it keeps the probe going until a response arrives or
        /// the token is cancelled.
        /// </summary>
        public const int InfiniteRetries = -1;

        /// <summary>
        /// PublicationOnly lets several threads run the factory at once on first access, each
        /// building its own client, but only the first finished instance is stored and handed to
        /// all of them.
        /// </summary>
        private static Lazy<IWeb> instance = new Lazy<IWeb>(() => { return new Web(); }, LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Status codes that make ExecuteAsync try again; any other non-success status ends its
        /// loop at once.
        /// </summary>
        private readonly HashSet<HttpStatusCode> retriableResponseCodes;
        private readonly HttpClient httpClient;

        /// <summary>
        /// Host-to-pin table given to Initialize and kept as passed, so its keys must already be
        /// bare hosts such as host or host:8443, because lookups strip only the scheme and the
        /// path. It is null until Initialize runs, and then no host is pinned.
        /// </summary>
        private Dictionary<string, string> pinnedUrlswithOriginalKeys;
        /// <summary>
        /// Renewal pins, keyed in the form BaseUrl produces; the certificate callback reads this
        /// map during connections while AddUrlwithRenewedPublicKeyHash can add entries, which a
        /// concurrent map allows.
        /// </summary>
        public ConcurrentDictionary<string, string> pinnedUrlswithRenewalKeys { get; set; }

        /// <summary>
        /// Number of ExecuteAsync calls in a row whose final status was NetworkUnavailable or
        /// ServerUnavailable; any other final status resets it to zero.
        /// </summary>
        private volatile int _serverFailureCount;

        /// <summary>
        /// Creates the instance on first read; the constructor is private, so this is the only way
        /// to obtain a Web.
        /// </summary>
        public static IWeb SharedInstance => instance.Value;

        /// <summary>
        /// One client serves every request. Its handler checks each server certificate with
        /// ValidateServerCertificate, and TimeoutHandler applies each request's own timeout, so
        /// the client itself waits without limit.
        /// </summary>
        private Web()
        {
            // Five retriable codes: 500, 408, 502, 503 and 504. A 404 or 401, for example, ends
            // ExecuteAsync after one attempt.
            retriableResponseCodes = new HashSet<HttpStatusCode>
            {
                HttpStatusCode.InternalServerError,
                HttpStatusCode.RequestTimeout,
                HttpStatusCode.BadGateway,
                HttpStatusCode.ServiceUnavailable,
                HttpStatusCode.GatewayTimeout
            };
            // Starts empty; Initialize and AddUrlwithRenewedPublicKeyHash fill it.
            pinnedUrlswithRenewalKeys = new ConcurrentDictionary<string, string>();

            // The lambda calls the instance method, so each pin check reads the tables as they
            // stand when the connection is made, not as they were at construction.
            var certificateHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) => ValidateServerCertificate(request, certificate, chain, sslPolicyErrors)
            };
            // TimeoutHandler wraps the certificate handler, so the token it builds governs the
            // whole inner send.
            httpClient = new HttpClient(new TimeoutHandler { InnerHandler = certificateHandler })
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// Call this method prior to making web request calls. Add all pinned urls with key.
        /// </summary>
        /// <param name="pinnedUrls">Pinned urls</param>
        /// <param name="pinnedUrlswithRenewalKeys">Urls with renewed SPKI Key</param>
        public void Initialize(Dictionary<string, string> pinnedUrls, Dictionary<string, string> pinnedUrlswithRenewalKeys)
        {
            // Must run before the first request, because until then the original table is null and
            // ValidateServerCertificate only checks the system's SSL policy result for every host.
            // Calling it again replaces the original table, but it only adds or overwrites renewal
            // entries and never removes those already present; a null renewal map leaves them
            // untouched.
            this.pinnedUrlswithOriginalKeys = pinnedUrls;

            if (pinnedUrlswithRenewalKeys != null)
            {
                foreach (KeyValuePair<string, string> item in pinnedUrlswithRenewalKeys)
                {
                    this.AddUrlwithRenewedPublicKeyHash(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Method to add new URL with provided renewed SPKI Public Key Hash
        /// </summary>
        /// <param name="url">Base URL</param>
        /// <param name="publicKeyHash">Renewed SPKI Public Key Hash</param>
        public void AddUrlwithRenewedPublicKeyHash(string url, string publicKeyHash)
        {
            Log.Info(LogEnum.P0287, null, "AddUrlwithRenewedPublicKeyHash", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 89, new[] { url, publicKeyHash });
            if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(publicKeyHash))
            {
                this.pinnedUrlswithRenewalKeys[BaseUrl(url)] = publicKeyHash;
            }  
        }

        /// <summary>
        /// Exposes the shared failure count held in the volatile field; ExecuteAsync updates it
        /// once per call, after its retry loop.
        /// </summary>
        public int ServerFailureCount
        {
            get
            {
                return this._serverFailureCount;
            }
            set
            {
                this._serverFailureCount = value;
            }
        }
        
        /// <summary>
        /// Probes url until any HTTP response arrives, whatever its status, and hands that response
        /// to the caller, who then owns it; only exceptions count as failed attempts. When attempts
        /// run out or the token is cancelled, it returns a new 408 RequestTimeout response instead
        /// of throwing.
        /// </summary>
        public async Task<HttpResponseMessage> PingAsync(
            HttpMethod httpMethod,
            Uri url,
            CancellationToken cancellationToken,
            TimeSpan timeout,
            int retryCount = 3,
            TimeSpan? maxDelay = null)
        {
            // Default ceiling of one minute on the wait between attempts.
            maxDelay = maxDelay ?? TimeSpan.FromMinutes(1);
            // The initial wait in milliseconds comes from the remote platform configuration, or is
            // 1000 when that value is not set; Repository must already hold that configuration
            // object.
            int delay = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.HTTPPingInitialDelay ?? 1000;

            int attemptCount = 0;
            HttpResponseMessage httpResponse;

            // Cancellation is checked before each attempt, so a token that is already cancelled
            // yields the 408 response without sending anything.
            while (retryCount == -1 || attemptCount < retryCount)
            {
                if (cancellationToken.IsCancellationRequested) {
                    break;
                }
                attemptCount++;

                // A new request message is built for each attempt, since HttpClient refuses to
                // send the same message twice.
                var request = new HttpRequestMessage(httpMethod, url);
                // Records this attempt's timeout for TimeoutHandler to read through GetTimeout;
                // when it expires the send throws TimeoutException, which the catch below treats
                // like any other failure.
                request.SetTimeout(timeout);

                try
                {
                    httpResponse = await httpClient.SendAsync(request, cancellationToken);
                    return httpResponse;
                }
                catch (Exception ex)
                {
                    // Every exception, including a TimeoutException or a cancellation, is logged
                    // and counted as a failed attempt, and a connectivity change event carrying
                    // the configured connection profiles is published before the next try.
                    Log.Error(LogEnum.P0259, null, "PingAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 139, new[] { ex.Message });

                    ServiceUtil.Get<IEvent>().Publish<ConnectivityStatusChangedEvent, ConnectivityStatusChangedEventArgs>(
                            new ConnectivityStatusChangedEventArgs(ConnectivityStatus.Connected
                                    , ServiceUtil.Get<IConfiguration>().ConnectionProfiles
                                ));
                }
                              
                // Checked again after a failure, so a cancellation during the send ends the loop
                // without a further wait.
                if (cancellationToken.IsCancellationRequested) {
                    break;
                }
                // The wait does not block a thread and ends early when the token is cancelled.
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // The wait doubles after each delay, up to maxDelay. With 1000 ms and the
                // one-minute default, the waits run 1000, 2000, 4000, 8000, 16000, 32000 and then
                // 60000 ms, because 64000 is clamped to the ceiling.
                if (delay < maxDelay.Value.TotalMilliseconds)
                {
                    delay *= 2;
                    if (delay > maxDelay.Value.TotalMilliseconds)
                    {
                        delay = (int)maxDelay.Value.TotalMilliseconds;
                    }
                }
            }

            // Reached when attempts run out or the token is cancelled; callers see a 408 status
            // rather than an exception.
            httpResponse = new HttpResponseMessage(HttpStatusCode.RequestTimeout);
            return httpResponse;
        }

        /// <summary>
        /// Execute the web
        /// </summary>
        /// <param name="httpMethod">Http method</param>
        /// <param name="url">Url of the resourse</param>
        /// <param name="cancellationToken">Token to cancel the request</param>
        /// <param name="timeout">Timeout of the request</param>
        /// <param name="headers">Headers for the request if any</param>
        /// <param name="content">Content for the request</param>
        /// <param name="retryCount">Number of retries - aka attempts.</param>
        /// <typeparam name="T">Type of the response value</typeparam>
        /// <returns>Task of WebResponse of T</returns>
        public async Task<WebResponse<T>> ExecuteAsync<T>(
            HttpMethod httpMethod,
            Uri url,
            CancellationToken cancellationToken,
            TimeSpan timeout,
            NameValueCollection headers = null,
            HttpContent content = null,
            int retryCount = 3) where T : class
        {
            // Stays null only if the loop never runs, which happens when retryCount is zero or
            // less. Otherwise each attempt overwrites it, so the caller gets the outcome of the
            // last attempt.
            WebResponse<T> webResponse = null;
            int attempts = 1;
            // attempts starts at 1, so the loop makes retryCount attempts in all: with 3 it runs
            // for attempts 1, 2 and 3 and stops when attempts reaches 4. There is no wait between
            // attempts.
            while (attempts < retryCount + 1)
            {
                // A fresh message for each attempt, since a sent message cannot be sent again; the
                // same content object is attached every time.
                HttpRequestMessage request = new HttpRequestMessage(httpMethod, url);
                request.SetTimeout(timeout);

                try
                {
                    // A URL containing invalid.invalid fails without sending anything. The thrown
                    // HttpRequestException is caught below, reported as ServerUnavailable and
                    // retried like any other failure.
                    if (request.RequestUri.OriginalString != null && request.RequestUri.OriginalString.Contains("invalid.invalid"))
                    {
                        throw new HttpRequestException("An error occurred while sending the request ---> System.Net.WebException: Error: NameResolutionFailure");
                    }

                    if (headers != null)
                    {
                        // Headers go into the request header collection; HttpRequestHeaders.Add
                        // throws InvalidOperationException for content headers such as
                        // Content-Type, and the InvalidOperationException branch below then
                        // reports ServerUnavailable.
                        foreach (string headerKey in headers.AllKeys)
                        {
                            request.Headers.Add(headerKey, headers[headerKey]);
                        }
                    }

                    request.Content = content;
                    Log.Info(LogEnum.P0254, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 213, new[] { request.ToString() });
                    // The response is disposed when this block ends, so ProcessSuccessfulResponse
                    // must read everything it needs before it returns; the using also releases
                    // non-success responses before a retry.
                    using (HttpResponseMessage httpResponse = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            Log.Verify(LogEnum.P0113, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 219, new[] { request.ToString() });
                            // A success ends the loop at once, however many attempts remain.
                            webResponse = await ProcessSuccessfulResponse<T>(httpResponse).ConfigureAwait(false);
                            break;
                        }

                        Log.Info(LogEnum.P0080, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 227, new object[] { attempts, httpResponse });
                        Log.Verify(LogEnum.P0114, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 228, new object[] { });
                        // Recorded before the retriable check, so if every attempt gets a
                        // retriable code the caller receives Error with the last status, for
                        // example 503 after three 503 replies.
                        webResponse = new WebResponse<T>(ResponseStatus.Error, null, httpResponse.StatusCode);

                        if (httpResponse.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            Log.Info(LogEnum.C0789, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 234, new object[] { });
                        }

                        // A non-retriable status such as 400 or 404 stops the loop here after one
                        // attempt.
                        if (!retriableResponseCodes.Contains(httpResponse.StatusCode))
                        {
                            break;
                        }
                    }
                }
                catch (HttpRequestException httpRequestException)
                {
                    Log.Error(LogEnum.P0101, httpRequestException, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 248, new object[] { attempts, request });
                    // Connection failures are split into ServerUnavailable and NetworkUnavailable
                    // by the inner exception's HResult or the invalid.invalid marker; both
                    // outcomes feed the failure counter.
                    if (httpRequestException.InnerException != null && httpRequestException.InnerException.HResult == -2146233088 || (request.RequestUri.OriginalString != null && request.RequestUri.OriginalString.Contains("invalid.invalid")))
                        webResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, null, HttpStatusCode.Unused);
                    else
                        webResponse = new WebResponse<T>(ResponseStatus.NetworkUnavailable, null, HttpStatusCode.Unused);
                }
                catch (TimeoutException)
                {
                    // TimeoutHandler throws TimeoutException when the per-request timeout expires
                    // while the caller's token is still live; it counts as a server failure, and
                    // the loop tries again.
                    Log.Error(LogEnum.P0102, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 266, new object[] { attempts, request });
                    webResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, null, HttpStatusCode.Unused);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop at once with status Canceled, and a Canceled
                    // result resets the failure count.
                    Log.Info(LogEnum.P0261, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 272, new object[] { });
                    webResponse = new WebResponse<T>(ResponseStatus.Canceled, null, HttpStatusCode.Unused);
                    break;
                }
                catch (WebException webException)
                {
                    // Logged with its inner HResult, its response and its status where present,
                    // then reported as ServerUnavailable and retried.
                    Log.Error(LogEnum.P0101, webException, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 280, new object[] { attempts, request });
                    if (webException.InnerException != null)
                    {
                        Log.Error(LogEnum.P0207, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 284, new object[] { webException.InnerException.HResult });
                    }
                    if (webException.Response != null)
                    {
                        Log.Error(LogEnum.P0209, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 289, new object[] { webException.Response });
                    }
                    Log.Error(LogEnum.P0208, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 292, new object[] { webException.Status });
                    webResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, null, HttpStatusCode.Unused);
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    // Logged in detail and treated as a server failure; the loop still retries, so
                    // an exception that recurs on every attempt is logged retryCount times.
                    Log.Error(LogEnum.P0101, invalidOperationException, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 298, new object[] { attempts, request });
                    if (invalidOperationException.InnerException != null)
                    {
                        Log.Error(LogEnum.P0207, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 302, new object[] { invalidOperationException.InnerException.HResult });
                    }
                    Log.Error(LogEnum.P0211, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 305, new object[] { invalidOperationException.HResult });
                    Log.Error(LogEnum.P0212, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 306, new object[] { invalidOperationException.Message });
                    Log.Error(LogEnum.P0210, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 307, new object[] { invalidOperationException.StackTrace });
                    webResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, null, HttpStatusCode.Unused);
                }
                catch(Exception e) when (IsPlatformWebException(e))
                {
                    // The filter admits only exceptions that IsPlatformWebException accepts. Any
                    // other exception type not caught above leaves ExecuteAsync and skips the
                    // failure counter update.
                    Log.Error(LogEnum.P0101, e, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 315, new object[] { attempts, request });
                    if (e.InnerException != null)
                    {
                        Log.Error(LogEnum.P0207, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 319, new object[] { e.InnerException.HResult });
                    }
                    Log.Error(LogEnum.P0211, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 322, new object[] { e.HResult });
                    Log.Error(LogEnum.P0212, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 323, new object[] { e.Message });
                    Log.Error(LogEnum.P0210, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 324, new object[] { e.StackTrace });
                    webResponse = new WebResponse<T>(ResponseStatus.ServerUnavailable, null, HttpStatusCode.Unused);
                }
                
                attempts++;
            }

            
            // The counter reflects only the final outcome of the call. NetworkUnavailable or
            // ServerUnavailable adds one, while Successful, Error, Canceled or a null result
            // resets it, so three calls in a row that each end unreachable leave it at 3 until
            // some other outcome.
            if ((webResponse?.ResponseStatus == ResponseStatus.NetworkUnavailable) ||
                (webResponse?.ResponseStatus == ResponseStatus.ServerUnavailable))
            {
                IncrementServerFailureCount();
            }
            else
            {
                ClearServerFailureCount();
            }
            Log.Info(LogEnum.C0613, null, "ExecuteAsync", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 343, new object[] { ServerFailureCount });

            return webResponse;
        }

        public string BuildUrl(string url, KeyValuePair<string, string>[] queryParameters = null)
        {
            UriBuilder uriBuilder = new UriBuilder(url);
            if (queryParameters?.Length > 0)
            {
                string uriString = "";

                using (FormUrlEncodedContent formUrlEncodedContent = new FormUrlEncodedContent(queryParameters))
                {
                    // The content already sits in memory, so reading it through Result completes
                    // without network I/O.
                    uriString = formUrlEncodedContent.ReadAsStringAsync().Result;
                }

                uriBuilder.Query = uriString;
            }
            return uriBuilder.ToString();
        }

        /// <summary>
        /// Processes the successful response of the web request. Raw content is returned as a stream when
        /// T is HttpContent; otherwise the JSON content is deserialized into T.
        /// </summary>
        /// <param name="httpResponse">Http pesponse</param>
        /// <typeparam name="T">Type of the response value</typeparam>
        /// <returns>A Task of WebResponse of T holding the read value.</returns>
        private async Task<WebResponse<T>> ProcessSuccessfulResponse<T>(HttpResponseMessage httpResponse) where T : class
        {
            WebResponse<T> webResponse;
            // Disposing the original content here is why the HttpContent case copies the bytes
            // into a new StreamContent backed by a MemoryStream: the returned content stays
            // readable after both this using and the caller's response using end, and the caller
            // then owns it.
            using (HttpContent msgContent = httpResponse.Content)
            {
                if (typeof(T) == typeof(HttpContent))
                {
                    byte[] messageBytes = await msgContent.ReadAsByteArrayAsync().ConfigureAwait(false);
                    MemoryStream messageStream = new MemoryStream(messageBytes);
                    StreamContent messageStreamContent = new StreamContent(messageStream);
                    // In this branch T is HttpContent, so the cast yields the StreamContent
                    // itself.
                    webResponse = new WebResponse<T>(ResponseStatus.Successful, messageStreamContent as T, httpResponse.StatusCode);
                }
                else
                {
                    string returnValue = await msgContent.ReadAsStringAsync().ConfigureAwait(false);
                    // The whole response body is written to the log before it is parsed.
                    Log.Info(LogEnum.P0051, null, "ProcessSuccessfulResponse", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 388, new object[] { returnValue });
                    // Parsing into a JToken first accepts an object or an array; an empty
                    // body gives a null value. Malformed JSON throws here, and that exception is
                    // not among the types ExecuteAsync catches.
                    var jsonObject = string.IsNullOrWhiteSpace(returnValue) ? null : JToken.Parse(returnValue);
                    // Null values and unknown members are skipped, and the Error handler marks
                    // every deserialization error as handled, so a value that does not fit T is
                    // logged and left at its default instead of throwing.
                    T responseObject = JsonConvert.DeserializeObject<T>(jsonObject?.ToString() ?? string.Empty, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                        Error = (sender, errorEventArgs) =>
                        {
                            Log.Error(LogEnum.P0052, null, "ProcessSuccessfulResponse", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 397, new object[] { errorEventArgs.CurrentObject });
                            errorEventArgs.ErrorContext.Handled = true;
                        }
                    });
                    // The status is Successful whatever responseObject holds, including null.
                    webResponse = new WebResponse<T>(ResponseStatus.Successful, responseObject, httpResponse.StatusCode);
                    Log.Info(LogEnum.P0079, null, "ProcessSuccessfulResponse", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 404, new object[] { responseObject });
                }
            }

            return webResponse;
        }

        /// <summary>
        /// Called once per ExecuteAsync call, not once per attempt.
        /// </summary>
        private void IncrementServerFailureCount()
        {
            ServerFailureCount++;
            Log.Verify(LogEnum.C0545, null, "IncrementServerFailureCount", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 414, new object[] { ServerFailureCount });
        }

        private void ClearServerFailureCount()
        {
            // Writes and logs only when the count is above zero, so successes in a row log
            // nothing.
            if (ServerFailureCount > 0)
            {
                ServerFailureCount = 0;
                Log.Verify(LogEnum.C0546, null, "ClearServerFailureCount", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 422, new object[] { ServerFailureCount });
            }
        }

        /// <summary>
        /// Takes the request URL from whichever sender type arrives: HttpWebRequest,
        /// HttpRequestMessage or a string. Any other sender leaves url null, and then no pin is
        /// found for it.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            string url = null;
            HttpWebRequest request = sender as HttpWebRequest;
            if (request != null)
            {
                url = request.RequestUri.AbsoluteUri;
            }
            else
            {
                HttpRequestMessage requestMessage = sender as HttpRequestMessage;
                if (requestMessage != null)
                {
                    url = requestMessage.RequestUri.AbsoluteUri;
                }
                else
                {
                    string urlString = sender as string;
                    if (urlString != null)
                    {
                        url = urlString;
                    }
                }
            }

            // With a certificate present and a pin for the host, the pin comparison alone decides
            // the result; unpinned hosts and a null certificate fall through to the check for no
            // SSL policy errors.
            if (certificate != null)
            {
                Log.Debug(LogEnum.P0349, null, "ValidateServerCertificate", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 447, new object[] { url, chain?.ChainElements?.Count ?? 0, sslPolicyErrors, this.PinForUrl(pinnedUrlswithOriginalKeys, url) });

                var pinnedPublicKey = this.PinForUrl(pinnedUrlswithOriginalKeys, url);

                // Check if pinning is required
                if (pinnedPublicKey != null)
                {
                    // Verify if original public key of the server cert is pinned or not 
                    var publicKeyHash = this.CertificateSubjectPublicKeyInfoHash(certificate);
                    // Hashes are Base64 text compared without regard to case; if hashing failed,
                    // publicKeyHash is null and the comparison is false.
                    bool pinValidated = pinnedPublicKey.Equals(publicKeyHash, StringComparison.OrdinalIgnoreCase);
                    Log.Info(LogEnum.P0220, null, "ValidateServerCertificate", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 460, new object[] { pinValidated, publicKeyHash, "Original" });

                    // The renewal table is consulted only after the original pin fails, so a host
                    // can move to a new key once its renewal hash has been added; a match with
                    // either pin accepts the certificate.
                    if (!pinValidated && this.pinnedUrlswithRenewalKeys?.Count > 0)
                    {
                        // Original key mismatch whereas key with additional items of the dictionary not empty.  
                        var additionalPinForUrl = this.PinForUrl(pinnedUrlswithRenewalKeys, url);
                        if (!string.IsNullOrEmpty(additionalPinForUrl))
                        {
                            pinValidated = additionalPinForUrl.Equals(publicKeyHash, StringComparison.OrdinalIgnoreCase);
                            Log.Info(LogEnum.P0220, null, "ValidateServerCertificate", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 468, new object[] { pinValidated, publicKeyHash, "Renewed" });
                        } 
                        else
                        {
                            Log.Info(LogEnum.P0288, null, "ValidateServerCertificate", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 471, new object[] { url, additionalPinForUrl });
                        }
                    }        
                    return pinValidated; 
                }
            }
            else
            {
                Log.Error(LogEnum.P0351, null, "ValidateServerCertificate", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 480, new object[] { url, chain?.ChainElements?.Count ?? 0, sslPolicyErrors });
            }

            // Reached for unpinned hosts and for a null certificate: the connection goes ahead
            // only when the platform reported no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the public key hash for the URL
        /// </summary>
        /// <param name="pinnedUrlsDictionary">Dictionary containing urls with public key hash</param>
        /// <param name="url">Url in process</param>
        /// <returns>The pinned public key hash, or null if the url is not pinned</returns>
        private string PinForUrl(IDictionary<string, string> pinnedUrlsDictionary, string url)
        {
            if (url == null || pinnedUrlsDictionary == null)
                return null;

            url = url.Replace("https://", string.Empty);
            var index = url.IndexOf('/');
            if (index != -1)
            {
                url = url.Substring(0, index);
            }

            pinnedUrlsDictionary.TryGetValue(url, out var result);
            return result;
        }

        /// <summary>
        /// Returns the base url, excluding https and anythign after first forward slash
        /// </summary>
        /// <param name="url">Url with https and other parts</param>
        /// <returns>The base url</returns>
        private static string BaseUrl(string url)
        {
            // Same reduction as PinForUrl, so renewal keys stored through it match the form the
            // certificate callback looks up; null passes through as null.
            if (url == null)
                return null;

            url = url.Replace("https://", string.Empty);
            var index = url.IndexOf('/');
            if (index != -1)
            {
                url = url.Substring(0, index);
            }

            return url;
        }

        /// <summary>
        /// BouncyCastle parses the raw certificate bytes, and the re-encoded SubjectPublicKeyInfo
        /// is hashed with SHA-256, which is the value pins are compared against. Any parsing or
        /// hashing failure is logged and gives null, which matches no pin.
        /// </summary>
        private string CertificateSubjectPublicKeyInfoHash(X509Certificate certificate)
        {
            try
            {
                X509CertificateParser CParser = new X509CertificateParser();
                using (var certMemStream = new MemoryStream(certificate.GetRawCertData()))
                using (var sha256 = new SHA256Managed())
                {
                    Org.BouncyCastle.X509.X509Certificate xcert = CParser.ReadCertificate(certMemStream);
                    SubjectPublicKeyInfo info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(xcert.GetPublicKey());
                    byte[] publicKeyBytes = info.GetEncoded();
                    byte[] hash = sha256.ComputeHash(publicKeyBytes);

                    // Pin strings must be in the same text form that Base64Encode produces here.
                    return hash.Base64Encode();
                }
            }
            catch (Exception exp)
            {
                Log.Error(LogEnum.P0279, exp, "CertificateSubjectPublicKeyInfoHash", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Web\\Web.shared.cs", 542, new object[] { });
            }

            return null;
        }

        public void ClearBrowserCache()
        {
#pragma warning disable CS0618
            // Clears cookies through the obsolete RemoveAllCookie, with the CS0618 obsolete-member
            // warning suppressed only around that call, and then removes all WebView web storage
            // data.
            CookieManager.Instance.RemoveAllCookie();
#pragma warning restore CS0618
            WebStorage.Instance.DeleteAllData();
        }

        /// <summary>
        /// Returns the file URL under which Android serves packaged assets.
        /// </summary>
        public string LocalUrl() => "file:///android_asset";

        /// <summary>
        /// Serves as the filter on the last catch in ExecuteAsync. It decides with
        /// ex.GetType().IsAssignableFrom(typeof(SSLHandshakeException)), which holds when
        /// SSLHandshakeException is that type or derives from it.
        /// </summary>
        public bool IsPlatformWebException(Exception ex)
        {
            bool platformError = false;
            if (ex.GetType().IsAssignableFrom(typeof(SSLHandshakeException)))
            {
                platformError = true;
            }
            return platformError;
        }
    }

    /// <summary>
    /// This class handles custom creation of CancellationTokenSource with custom or Default Timeout
    /// If the individual operations has custom timeout set, it overrides the default one.
    /// </summary>
    internal class TimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Default Timeout to be used if custom timeout is not provided.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Sends the request under a token that fires after the request's timeout. An
        /// OperationCanceledException while the incoming token is still live is taken as that timer
        /// firing and rethrown as TimeoutException, so callers can tell a timeout from a
        /// cancellation.
        /// </summary>
        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The linked source is disposed after the send, which releases its timer; a null
            // source, given for an infinite timeout, is allowed by using.
            using (var cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    return await base.SendAsync(request, cts?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }
            }
        }

        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The timeout set on the request wins, and otherwise DefaultTimeout applies: a request
            // set to 5 seconds is cancelled after 5, and one with no timeout set after 20.
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;

            // An infinite timeout needs no timer, so the incoming token is used directly.
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                //no need to create a CTS if there's no timeout
                return null;
            }
            else
            {
                // Linked to the incoming token, so either a caller cancellation or the timer
                // cancels the send.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout);
                return cts;
            }
        }
    }
}
