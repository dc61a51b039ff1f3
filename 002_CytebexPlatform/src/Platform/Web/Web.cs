/*
 * Wraps one shared HttpClient for Android with server certificate pinning, an optional client
 * certificate, retried requests and a connectivity check. The constructor builds a
 * SocketsHttpHandler whose TLS callbacks read the pinnedUrls dictionary and the client certificate
 * collection. Initialize, AddPinnedCertificate, SetClientCertificate and ClearClientCertificates
 * change that state at runtime. ExecuteAsync sends a request up to retryCount times, turns the
 * outcome into a WebResponse and updates a shared server failure counter. PingAsync polls a
 * configured check URI with doubling delays. Initialize should run first: until then pinnedUrls is
 * null, so no host is pinned and AddPinnedCertificate fails on the null dictionary.
 */
using Android.Webkit;
using Javax.Net.Ssl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Org.BouncyCastle.X509;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Data;
using Cytebex.Core.Event;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Cytebex.Platform.Web
{
    /// <summary>
    /// Web wrapper class for performing HTTP requests
    /// </summary>
    public class Web : IWeb
    {
        /// <summary>
        /// Indicates infinite number of retries in the PingAsync method.
        /// </summary>
        public const int InfiniteRetries = -1;

        /// <summary>
        /// Maximum timeout for a request.
        /// </summary>
        public const int MaxRequestTimeoutSeconds = 70;

        /// <summary>
        /// singleton
        /// </summary>
        private static Lazy<IWeb> instance = new Lazy<IWeb>(() => new Web(), LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Shared instance.
        /// </summary>
        public static IWeb SharedInstance { get { return instance.Value; } }

        /// <summary>
        /// HTTP client
        /// </summary>
        private readonly HttpClient httpClient;

        /// <summary>
        /// HTTP client handler
        /// </summary>
        private SocketsHttpHandler httpClientHandler;

        /// <summary>
        /// pinned urls
        /// </summary>
        private Dictionary<string, string> pinnedUrls;

        /// <summary>
        /// Server failure count backing field
        /// </summary>
        private volatile int _serverFailureCount;

        /// <summary>
        /// The retriable response codes hash set used by ExecuteAsync
        /// </summary>
        private readonly HashSet<HttpStatusCode> retriableResponseCodes = new HashSet<HttpStatusCode>
        {
            HttpStatusCode.InternalServerError,
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };

        /// <summary>
        /// Guards the client certificate collection for both writers and the read made from the TLS
        /// handshake callback, so a handshake never sees the collection mid-change.
        /// </summary>
        private readonly object certificateUpdateLock = new object();

        #region # Constructors
        /// <summary>
        /// constructor
        /// </summary>
        private Web()
        {
            // The validation callback is an instance method, so it reads whatever pinnedUrls holds
            // at handshake time, including pins added after construction; the client certificate
            // collection starts empty and is filled later by SetClientCertificate.
            var sslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = ValidateServerCertificate,
                ClientCertificates = new X509CertificateCollection()
            };

            httpClientHandler = new SocketsHttpHandler
            {
                SslOptions = sslOptions
            };

            // TimeoutHandler sits between HttpClient and the sockets handler, so every request
            // from this client passes through it before reaching the network.
            var timeoutHandler = new TimeoutHandler
            {
                InnerHandler = httpClientHandler
            };

            // HttpClient.Timeout is a client-wide ceiling: no request runs longer than
            // MaxRequestTimeoutSeconds, whatever timeout it sets on itself.
            this.httpClient = new HttpClient(timeoutHandler)
            {
                Timeout = TimeSpan.FromSeconds(MaxRequestTimeoutSeconds)
            };

            // Routes the static ServicePointManager validation used by HttpWebRequest-based code
            // through the same pinning check; being static, it affects the whole process, and with
            // PublicationOnly it may be assigned more than once.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        /// <summary>
        /// Whether or not the client certificate is set.
        /// </summary>
        public bool ClientCertificateSet
        {
            get
            {
                lock (certificateUpdateLock)
                {
                    // True once SetClientCertificate has stored a certificate, and until
                    // ClearClientCertificates empties the collection.
                    return httpClientHandler.SslOptions.ClientCertificates.Count > 0;
                }
            }
        }

        /// <summary>
        /// Initializes this instance with the specified pinned certificates.
        /// </summary>
        /// <param name="certificate">The client certificate to be sent to the protected endpoints.</param>
        /// <param name="pinnedCertificates">The domain-certificate public key hash objects for pinned domains.</param>
        public void Initialize(List<PinnedCertificate> pinnedCertificates, X509Certificate certificate)
        {
            // A new dictionary is built and swapped in whole, so pins from an earlier Initialize
            // call are dropped; a domain listed twice keeps its last hash.
            var pinned = new Dictionary<string, string>();
            foreach (var cert in pinnedCertificates)
            {
                pinned[cert.Domain] = cert.PublicKeyHash;                
            }
            this.pinnedUrls = pinned;

            // A null certificate leaves any existing client certificate in place.
            SetClientCertificate(certificate);
        }

        /// <summary>
        /// Clears the client certificate.
        /// </summary>
        public void ClearClientCertificates()
        {
            lock (certificateUpdateLock)
            {
                // The selection callback stays installed and returns null from then on, so later
                // handshakes proceed without a client certificate.
                httpClientHandler.SslOptions.ClientCertificates.Clear();
                Log.Debug(LogEnum.P0458, nameof(ClearClientCertificates));
            }
        }

        /// <summary>
        /// Adds a new pinned certificate to the collection.
        /// </summary>
        /// <param name="pinnedCertificate">The pinned certificate to add to the collection.</param>
        public void AddPinnedCertificate(PinnedCertificate pinnedCertificate)
        {
            // Entries with a null or empty domain or hash are ignored without any log entry.
            if (pinnedCertificate != null
                && !string.IsNullOrEmpty(pinnedCertificate.Domain)
                && !string.IsNullOrEmpty(pinnedCertificate.PublicKeyHash))
            {
                // Overwrites any earlier pin for the same domain and takes effect on the next TLS
                // handshake to that host.
                pinnedUrls[pinnedCertificate.Domain] = pinnedCertificate.PublicKeyHash;
                Log.Info(LogEnum.P0287, nameof(AddPinnedCertificate), pinnedCertificate.Domain, pinnedCertificate.PublicKeyHash);
            }
        }

        /// <summary>
        /// Specifies a client certificate to use for future calls to web service endpoints that require
        /// one.
        /// </summary>
        /// <param name="certificate">Client certificate to be used.</param>
        public void SetClientCertificate(X509Certificate certificate)
        {
            if (certificate != null)
            {
                lock (certificateUpdateLock)
                {
                    // Keeps the collection to a single certificate: the first call adds it, and
                    // later calls replace slot 0 rather than appending.
                    if (httpClientHandler.SslOptions.ClientCertificates.Count == 0)
                    {
                        httpClientHandler.SslOptions.ClientCertificates.Add(certificate);
                    }
                    else
                    {
                        httpClientHandler.SslOptions.ClientCertificates[0] = certificate;
                    }

                    Log.Debug(LogEnum.P0457, nameof(SetClientCertificate), certificate);
                    // The selector offers slot 0 of the shared collection, or null when it is
                    // empty, instead of letting TLS choose among candidates; a later replace or
                    // clear therefore applies to later handshakes without reinstalling the
                    // callback.
                    httpClientHandler.SslOptions.LocalCertificateSelectionCallback = (sender, targetHost, localCertificates, remoteCertificate, acceptableIssuers) =>
                    {
                        // Takes the same lock as the writers because this runs on the handshake
                        // path, possibly while SetClientCertificate or ClearClientCertificates is
                        // running.
                        lock (certificateUpdateLock)
                        {
                            var clientCertificates = httpClientHandler.SslOptions.ClientCertificates;
                            return clientCertificates.Count > 0 ? clientCertificates[0] : null;
                        }
                    };
                }
            }
        }
        #endregion

        #region # Publics
        /// <summary>
        /// Server failure count
        /// </summary>
        public int ServerFailureCount
        {
            // The field is volatile so other threads read the latest value; increments go through
            // Interlocked in IncrementServerFailureCount.
            get => _serverFailureCount;
            // Plain write, used by ClearServerFailureCount to reset to zero.
            set => _serverFailureCount = value;
        }

        /// <summary>
        /// Transmits the request
        /// </summary>
        /// <param name="httpMethod">HTTP method</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="maxDelay">Max delay before making the request. (default = 1 minute)</param>
        /// <returns>HTTP respone message</returns>
        public async Task<HttpResponseMessage> PingAsync(HttpMethod httpMethod, CancellationToken cancellationToken, TimeSpan? maxDelay = null)
        {
            // Config is fetched once; the URI, timeout and retry count are re-read from this same
            // object on each attempt.
            var remoteConfig = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData;
            long delay = remoteConfig.ConnectivityCheckInitialDelay; // The initial delay (ms)
            // A null retry count makes both loop conditions false, so no attempt is made and
            // RequestTimeout is returned.
            long? retryCount = remoteConfig.ConnectivityCheckRetryCount; //Number of times to retry until conencted. -1 loops forever.
            int attemptCount = 0;
            // Cap for the exponential backoff; it defaults to one minute.
            maxDelay = maxDelay ?? TimeSpan.FromMinutes(1);

            while (retryCount == InfiniteRetries || attemptCount < retryCount)
            {
                // Checked inside the loop, so a missing check URI yields BadRequest at once, with
                // no request and no delay.
                if (remoteConfig.ConnectivityCheckURI == null)
                {
                    Log.Debug(LogEnum.P0439, nameof(PingAsync));
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
                }

                var uri = remoteConfig.ConnectivityCheckURI;
                // ConnectivityCheckTimeout must have a value: .Value is read outside the try, so a
                // null throws InvalidOperationException to the caller.
                var timeout = TimeSpan.FromSeconds(remoteConfig.ConnectivityCheckTimeout.Value);
                retryCount = remoteConfig.ConnectivityCheckRetryCount;

                Log.Debug(LogEnum.P0438, nameof(PingAsync), uri);

                // Cancellation before sending ends the loop, and the method then returns
                // RequestTimeout rather than a cancellation result.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Counted before sending, so a failed send still uses up one of the configured
                // retries.
                attemptCount++;

                var httpRequest = new HttpRequestMessage(httpMethod, uri);
                httpRequest.SetTimeout(timeout);
                try
                {
                    // Any response that arrives, whatever its status code, is handed straight to
                    // the caller; only an exception leads to a retry.
                    return await httpClient.SendAsync(httpRequest, cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.Exception("Exception encountered while checking reachability", ex);
                    // A check cancelled as the network went away tells nothing of the server
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Subscribers receive ConnectedNotReachable together with the configured
                        // connection profiles.
                        Cytebex.Core.Repository.ServiceUtil.Get<IEvent>()
                            .Publish(new ConnectivityStatusChangedEvent(new ConnectivityStatusChangedEventArgs(ConnectivityStatus.ConnectedNotReachable,
                                Cytebex.Core.Repository.ServiceUtil.Get<IConfiguration>().ConnectionProfiles)));
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // The wait uses the value before doubling, so the first retry waits exactly
                    // the initial delay.
                    await Task.Delay((int)delay, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Exception thrown if task is cancelled when calling Task.Delay with CancellationToken.
                    // Just charge ahead without waiting since we're cancelled anyway.
                }

                // Doubles the delay until it reaches maxDelay, then holds it there. With 1000 ms
                // initially and the default one minute, the waits are 1000, 2000, 4000, 8000,
                // 16000 and 32000; 64000 is capped to 60000 for every later wait.
                if (delay < maxDelay?.TotalMilliseconds)
                {
                    delay = delay * 2;

                    if (delay > maxDelay?.TotalMilliseconds)
                    {
                        delay = (int)maxDelay?.TotalMilliseconds;
                    }
                }
            }

            // Reached when retries run out or cancellation breaks the loop.
            return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
        }

        /// <summary>
        /// Execute web requests asynchronously using the platform implementation
        /// </summary>
        /// <typeparam name="T">type of the Response object</typeparam>
        /// <param name="httpMethod">HTTP method</param>
        /// <param name="url">URL</param>
        /// <param name="headers">headers</param>
        /// <param name="cancellationToken">cancellation token</param>
        /// <param name="timeout">timeout for this request in seconds</param>
        /// <param name="content">optional content</param>
        /// <param name="retryCount">optional retry count</param>
        /// <returns>the response</returns>
        public async Task<WebResponse<T>> ExecuteAsync<T>(HttpMethod httpMethod, Uri url, CancellationToken cancellationToken,
            TimeSpan timeout, NameValueCollection? headers = null, HttpContent? content = null, int retryCount = 3) where T : class
        {
            // Stays null only if the loop body never runs, that is when retryCount is zero or
            // negative; the method then returns null and counts a server failure.
            WebResponse<T>? result = null;
            var attempts = 1;

            // attempts starts at 1, so retryCount is the total number of tries: with the default 3
            // the body runs for attempts 1, 2 and 3, one right after another with no delay.
            while (attempts < retryCount + 1)
            {
                // A fresh request is built on each attempt, because HttpClient refuses to send the
                // same HttpRequestMessage twice.
                var request = new HttpRequestMessage(httpMethod, url);
                request.SetTimeout(timeout);

                try
                {
                    // URLs containing invalid.invalid fail here without touching the network; the
                    // HttpRequestException handler recognises the same text and reports
                    // ServerUnavailable.
                    if (request.RequestUri.OriginalString != null && request.RequestUri.OriginalString.Contains("invalid.invalid"))
                    {
                        throw new HttpRequestException("An error occurred while sending the request ---> System.Net.WebException: Error: NameResolutionFailure");
                    }

                    if (headers != null)
                    {
                        foreach (string key in headers.AllKeys)
                        {
                            // These are request headers: Headers.Add throws
                            // InvalidOperationException for content headers such as Content-Type,
                            // and the handler below reports that as ServerUnavailable.
                            request.Headers.Add(key, headers[key]);
                        }
                    }                    
                    request.Content = content;
                    
                    Log.Info(LogEnum.P0254, nameof(ExecuteAsync), request.ToString());

                    // The response is disposed when this block ends, so any body kept for the
                    // caller must be copied out first, as ProcessSuccessfulResponse does for
                    // HttpContent.
                    using (var httpResponse = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            Log.Verify(LogEnum.P0113, nameof(ExecuteAsync), request.ToString());

                            result = await ProcessSuccessfulResponse<T>(httpResponse).ConfigureAwait(false);
                            break;
                        }

                        // Failure bodies are read as text so a DotNetCustomError can be taken from
                        // a JSON error payload; malformed JSON is only logged, and the error stays
                        // null.
                        var responseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Log.Info(LogEnum.P0080, nameof(ExecuteAsync), attempts, responseContent, httpResponse);
                        Log.Verify(LogEnum.P0114, nameof(ExecuteAsync));
                        DotNetCustomError? customError = null;
                        if (!string.IsNullOrEmpty(responseContent))
                        {
                            try
                            {
                                customError = JsonConvert.DeserializeObject<DotNetCustomError>(responseContent);
                            }
                            catch (JsonException ex)
                            {
                                Log.Error(LogEnum.P0473, nameof(ExecuteAsync), ex.Message);
                            }
                        }

                        // This result is kept even when the status is retried, so if every try
                        // fails the caller gets the last status and error body.
                        result = new WebResponse<T>(ResponseStatus.Error, null, httpResponse.StatusCode, customError);

                        if (httpResponse.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            Log.Info(LogEnum.C0789, nameof(ExecuteAsync));
                        }

                        // Only 500, 408, 502, 503 and 504 are retried; any other failure status,
                        // for example 404 or 401, ends the loop at once.
                        if (!retriableResponseCodes.Contains(httpResponse.StatusCode))
                        {
                            break;
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    Log.Exception($"Error executing request: attempt#{attempts}, {request}", ex);

                    // A specific inner HResult or an invalid.invalid URL marks the server
                    // unavailable, and any other send failure is treated as no network; && binds
                    // tighter than ||, so the HResult test needs a non-null inner exception.
                    if (ex.InnerException != null && ex.InnerException.HResult == -2146233088 ||
                        (request.RequestUri.OriginalString != null && request.RequestUri.OriginalString.Contains("invalid.invalid")))
                    {
                        result = new WebResponse<T>(ResponseStatus.ServerUnavailable);
                    }
                    else
                    {
                        result = new WebResponse<T>(ResponseStatus.NetworkUnavailable);
                    }
                }
                catch (TimeoutException)
                {
                    Log.Error(LogEnum.P0102, nameof(ExecuteAsync), attempts, request);
                    // A timeout is reported as ServerUnavailable and the loop goes on to the next
                    // attempt.
                    result = new WebResponse<T>(ResponseStatus.ServerUnavailable);
                }
                catch (OperationCanceledException)
                {
                    // Catches caller cancellation and also the client-wide HttpClient timeout,
                    // which surfaces as TaskCanceledException; either way no further attempts are
                    // made.
                    Log.Info(LogEnum.P0261, nameof(ExecuteAsync));
                    result = new WebResponse<T>(ResponseStatus.Canceled);
                    break;
                }
                catch (WebException ex)
                {
                    // Logs the inner HResult, any response object and the status before treating
                    // the failure as an unavailable server and trying again.
                    Log.Exception($"Error executing request: attempt#{attempts}, {request}", ex);
                    if (ex.InnerException != null)
                    {
                        Log.Error(LogEnum.P0207, nameof(ExecuteAsync), ex.InnerException.HResult);
                    }

                    if (ex.Response != null)
                    {
                        Log.Error(LogEnum.P0209, nameof(ExecuteAsync), ex.Response);
                    }

                    Log.Error(LogEnum.P0208, nameof(ExecuteAsync), ex.Status);
                    result = new WebResponse<T>(ResponseStatus.ServerUnavailable);
                }
                catch (InvalidOperationException ex)
                {
                    Log.Exception($"Error executing request: attempt#{attempts}, {request}", ex);

                    if (ex.InnerException != null)
                    {
                        Log.Error(LogEnum.P0207, nameof(ExecuteAsync), ex.InnerException.HResult);
                    }

                    // Counted as an unavailable server and retried like the other transport
                    // faults.
                    result = new WebResponse<T>(ResponseStatus.ServerUnavailable);
                }
                catch (Exception ex) when (IsPlatformWebException(ex))
                {
                    // Android SSL handshake failures, picked out by IsPlatformWebException, are
                    // treated as an unavailable server and retried.
                    Log.Exception($"Error executing request: attempt #{attempts}, {request}", ex);

                    if (ex.InnerException != null)
                    {
                        Log.Error(LogEnum.P0207, nameof(ExecuteAsync), ex.InnerException.HResult);

                    }
                    result = new WebResponse<T>(ResponseStatus.ServerUnavailable);
                }

                // Reached after every path that does not break, including the caught exceptions,
                // so each attempt uses up one try.
                attempts++;
            }

            // Counts a failure when nothing came back, when the network or server was unavailable,
            // or when the last answer was 401; success, cancellation and any other error status
            // reset the count. For example, three 503s end as Error 503 and clear the counter,
            // while three HttpRequestExceptions increment it.
            if (result == null || (result != null && result.ResponseStatus == ResponseStatus.NetworkUnavailable) ||
                (result != null && result.ResponseStatus == ResponseStatus.ServerUnavailable) ||
                (result != null && result.ResponseStatus == ResponseStatus.Error && result != null && result.ResponseCode == HttpStatusCode.Unauthorized))
            {

                IncrementServerFailureCount();
            }
            else
            {
                ClearServerFailureCount();
            }

            Log.Info(LogEnum.C0613, nameof(ExecuteAsync), ServerFailureCount);
            return result;
        }

        /// <summary>
        /// Build url by merging the base url with parameters.
        /// </summary>
        /// <param name="url">base url</param>
        /// <param name="queryParameters">
        /// The optional query parameters.
        /// Caution: url and query parameters will be URL encoded with UTF8 encoding.
        /// </param>
        /// <returns>url string</returns>
        public string BuildUrl(string url, KeyValuePair<string, string>[]? queryParameters = null)
        {
            // UriBuilder throws UriFormatException for a string it cannot parse.
            var builder = new UriBuilder(url);

            if (queryParameters != null && queryParameters.Length > 0)
            {
                // FormUrlEncodedContent joins the pairs as key=value with &, with spaces as +: q =
                // "a b" and n = "1" give q=a+b&n=1.
                var query = "";
                using (var content = new FormUrlEncodedContent(queryParameters))
                {
                    // The content is already in memory, so blocking on Result does not wait on any
                    // network I/O.
                    query = content.ReadAsStringAsync().Result;
                }

                // Replaces any query already in url rather than appending to it; with no
                // parameters, the original query is kept.
                builder.Query = query;
            }

            return builder.ToString();
        }

        #endregion

        #region # Privates
        /// <summary>
        /// Process successful response to return WebResponse object
        /// </summary>
        /// <typeparam name="T">type of the result</typeparam>
        /// <param name="httpResponse">HTTP response message</param>
        /// <returns>the response</returns>
        private async Task<WebResponse<T>> ProcessSuccessfulResponse<T>(HttpResponseMessage httpResponse) where T : class
        {
            try
            {
                WebResponse<T> result;
                using (var msgContent = httpResponse.Content)
                {
                    // The body is copied into a MemoryStream-backed StreamContent because this
                    // using disposes the original content and ExecuteAsync disposes the response.
                    if (typeof(T) == typeof(HttpContent))
                    {
                        var memoryStream = new MemoryStream(await msgContent.ReadAsByteArrayAsync().ConfigureAwait(false));
                        var content = new StreamContent(memoryStream);
                        result = new WebResponse<T>(ResponseStatus.Successful, content as T, httpResponse.StatusCode);
                    }
                    else
                    {
                        // The text is read once and logged in full before any conversion.
                        var responseContent = await msgContent.ReadAsStringAsync().ConfigureAwait(false);
                        Log.Info(LogEnum.P0051, nameof(ProcessSuccessfulResponse), responseContent);

                        if (typeof(T) == typeof(string))
                        {
                            // For string, the raw body is returned unchanged, including an empty
                            // one.
                            result = new WebResponse<T>(ResponseStatus.Successful, responseContent as T, httpResponse.StatusCode);
                        }
                        else
                        {
                            // The round trip through JObject.Parse needs a JSON object at the
                            // root: an array, an empty body or invalid JSON throws
                            // JsonReaderException, which yields an Error result carrying the 2xx
                            // status.
                            var t = JsonConvert.DeserializeObject<T>(JObject.Parse(responseContent).ToString(), new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                MissingMemberHandling = MissingMemberHandling.Ignore,
                                Error = (sender, errorEventArgs) =>
                                {
                                    Log.Error(LogEnum.P0052, nameof(ProcessSuccessfulResponse), errorEventArgs.CurrentObject);
                                    // Marking each error as handled makes the serializer skip bad
                                    // members instead of throwing, so a partly mismatched payload
                                    // still gives a Successful result with those members left
                                    // unset.
                                    errorEventArgs.ErrorContext.Handled = true;
                                }
                            });
                            result = new WebResponse<T>(ResponseStatus.Successful, t, httpResponse.StatusCode);
                            Log.Info(LogEnum.P0079, nameof(ProcessSuccessfulResponse), t);
                        }
                    }
                }

                return result;
            }
            catch (JsonReaderException)
            {
                // Only reader errors become results here; other exceptions propagate to
                // ExecuteAsync's handlers.
                return new WebResponse<T>(ResponseStatus.Error, null, httpResponse.StatusCode);
            }
        }

        /// <summary>
        /// Increments the failure retry count when attempting to connect to a 
        /// Platform endpoint over the web.
        /// </summary>
        /// <remarks>
        /// This should be used internally when invoking <see cref="ExecuteAsync{T}(HttpMethod, Uri, CancellationToken, TimeSpan, NameValueCollection, HttpContent, int)" />.
        /// </remarks>
        private void IncrementServerFailureCount()
        {
            // Interlocked stops concurrent ExecuteAsync completions from losing increments.
            Interlocked.Increment(ref _serverFailureCount);
            Log.Verify(LogEnum.C0545, nameof(IncrementServerFailureCount), ServerFailureCount);
        }

        /// <summary>
        /// Clears the failure retry count when attempting to connect to a 
        /// Platform endpoint over the web.
        /// </summary>
        /// <remarks>
        /// This should be used internally when invoking <see cref="ExecuteAsync{T}(HttpMethod, Uri, CancellationToken, TimeSpan, NameValueCollection, HttpContent, int)" />.
        /// </remarks>
        private void ClearServerFailureCount()
        {
            // A success while the count is already zero writes and logs nothing.
            if (ServerFailureCount > 0)
            {
                ServerFailureCount = 0;
                Log.Verify(LogEnum.C0546, nameof(ClearServerFailureCount), ServerFailureCount);
            }
        }

        
        /// <summary>
        /// Callback to validate server certificate
        /// </summary>
        /// <param name="sender">sender owning the certificate</param>
        /// <param name="certificate">certificate passed from the remote party</param>
        /// <param name="chain">chain info</param>
        /// <param name="sslPolicyErrors">policy errors</param>
        /// <returns>True if valid, false otherwise</returns>
        private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            string requestUrl = null;
            // The sender's type depends on which stack runs the handshake. HttpWebRequest and
            // HttpRequestMessage give full URLs, and a string is taken as it is. SslStream gives
            // only the target host name, and PinForUrl reduces each of these to a host.
            var request = sender as HttpWebRequest;
            if (request != null)
            {
                requestUrl = request.RequestUri.AbsoluteUri;
            }
            else
            {
                var httpRequest = sender as HttpRequestMessage;
                if (httpRequest != null)
                {
                    requestUrl = httpRequest.RequestUri.AbsoluteUri;
                }
                else
                {
                    var uri = sender as string;
                    if (uri != null)
                    {
                        requestUrl = uri;
                    }
                    else
                    {
                        var sslStream = sender as SslStream;
                        if (sslStream != null)
                        {
                            requestUrl = sslStream.TargetHostName;
                        }
                    }
                }
            }

            // A missing certificate or an unrecognised sender skips pinning, is logged, and falls
            // back to the platform's verdict at the end.
            if (certificate != null && requestUrl != null)
            {
                // A host with no pin drops through to the final sslPolicyErrors check, so unpinned
                // hosts get ordinary validation.
                var pin = PinForUrl(pinnedUrls, requestUrl);
                Log.Debug(LogEnum.P0219, nameof(ValidateServerCertificate), requestUrl, chain?.ChainElements?.Count ?? 0, sslPolicyErrors, pin);
                if (pin != null)
                {
                    // The hash is null if parsing failed, and a null hash never matches the pin.
                    var certHash = CertificateSubjectPublicKeyInfoHash(certificate);
                    bool certValidation = true;
                    if (!(string.IsNullOrEmpty(certificate.Issuer) == false &&
                          string.IsNullOrEmpty(certificate.Subject) == false &&
                          string.Compare(certificate.Issuer, certificate.Subject, StringComparison.InvariantCulture) == 0) &&
                        sslPolicyErrors != SslPolicyErrors.None)
                    {
                        certValidation = false;
                        Log.Error(LogEnum.P0434, nameof(ValidateServerCertificate), sslPolicyErrors);
                    }

                    // Uses the object directly when it already is an X509Certificate2, otherwise
                    // wraps it so the validity dates can be read.
                    var x509Cert = certificate as X509Certificate2 ?? new X509Certificate2(certificate);

                    var notBefore = x509Cert.NotBefore;
                    var notAfter = x509Cert.NotAfter;
                    var currentDateTime = DateTime.Now;
                    // Both bounds are inclusive and compared in local time, the same time zone
                    // X509Certificate2 uses for NotBefore and NotAfter.
                    var validityDateRangeFlag = notBefore <= currentDateTime && notAfter >= currentDateTime;
                    if (!validityDateRangeFlag)
                    {
                        Log.Error(LogEnum.P0433, nameof(ValidateServerCertificate), currentDateTime, ((DateTimeOffset)notBefore).ToUnixTimeSeconds(), ((DateTimeOffset)notAfter).ToUnixTimeSeconds());
                    }
                    
                    // A pinned host passes only when the hash equals the pin exactly, the date
                    // range holds and certValidation is still true.
                    var valid = pin.Equals(certHash, StringComparison.InvariantCulture) && validityDateRangeFlag && certValidation;
                    Log.Info(LogEnum.P0220, nameof(ValidateServerCertificate), valid, certHash, "Original");
                    return valid;
                }
            }
            else
            {
                Log.Error(LogEnum.P0221, nameof(ValidateServerCertificate), requestUrl, chain?.ChainElements?.Count ?? 0, sslPolicyErrors, certificate);
            }

            // Unpinned or unidentified connections succeed only when the platform reported no
            // policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Gets a pinned certificate for a given domain from the pinnedUrls dictionary
        /// </summary>
        /// <param name="pinnedUrlsDictionary">Pinned URLs dictionary</param>
        /// <param name="url">Url to get pinned certificate for.</param>
        /// <returns>Pinned certificate public key hash if exists, otherwise null.</returns>
        private string PinForUrl(IDictionary<string, string> pinnedUrlsDictionary, string url)
        {
            // Null when nothing is pinned yet, before Initialize, or when the sender gave no URL.
            if (url == null || pinnedUrlsDictionary == null)
            {
                return null;
            }

            url = url.Replace("https://", string.Empty);

            var hostLen = url.IndexOf('/');
            if (hostLen != -1)
            {
                url = url.Substring(0, hostLen);
            }

            // Keys match exactly under the dictionary's default comparer, which is case-sensitive.
            pinnedUrlsDictionary.TryGetValue(url, out var pin);
            return pin;
        }
        
        /// <summary>
        /// Computes the pin value: SHA-256 over the DER encoding of the certificate's
        /// SubjectPublicKeyInfo, passed through Base64Encode. A pin therefore still matches a
        /// renewed certificate as long as its key pair is unchanged.
        /// </summary>
        private string CertificateSubjectPublicKeyInfoHash(X509Certificate certificate)
        {
            try
            {
                var parser = new X509CertificateParser();
                using var bcCertStream = new MemoryStream(certificate.GetRawCertData());
                using var shaHasher = new SHA256Managed();
                
                var bcCert = parser.ReadCertificate(bcCertStream);
                var subjectPublicKeyInfo = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(bcCert.GetPublicKey());
                var subjectPublicKeyInfoBytes = subjectPublicKeyInfo.GetEncoded();
                return shaHasher.ComputeHash(subjectPublicKeyInfoBytes).Base64Encode();
            }
            catch (Exception e)
            {
                // Any parsing or hashing failure is logged and returns null, and a pinned host
                // then fails validation.
                Log.Exception("rror extracting SubjectPublicKeyInfo hash from certificate", e);
            }
            return null;
        }
        
        /// <summary>
        /// Clears the browser cache
        /// </summary>
        public void ClearBrowserCache()
        {
            // Clears the app's WebView cookies and web storage through Android's process-wide
            // CookieManager and WebStorage instances.
            CookieManager.Instance.RemoveAllCookie();
            WebStorage.Instance.DeleteAllData();
        }

        /// <summary>
        /// Gets the local URL for the page.
        /// </summary>
        /// <returns>
        /// Local base URL of the asset files.
        /// </returns>
        public string LocalUrl()
        {
            // Android's WebView serves files from the app's assets folder under this fixed file
            // URL.
            return "file:///android_asset";
        }

        /// <summary>
        /// Determines whether the exception is treated as an Android SSL handshake exception.
        /// </summary>
        public bool IsPlatformWebException(Exception ex)
        {
            var isPlatformException = false;

            // The is test also matches subclasses of SSLHandshakeException. Any other exception
            // returns false, so it escapes ExecuteAsync's filter; unless an earlier catch there
            // handles it, it reaches the caller.
            if (ex is SSLHandshakeException)
            {
                isPlatformException = true;
            }

            return isPlatformException;
        }
        #endregion
    }
}
