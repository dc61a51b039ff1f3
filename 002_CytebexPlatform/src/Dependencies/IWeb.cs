using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Cytebex.Platform.Web
{
    /// <summary>
    /// InternalServerError is its own value, separate from Error and ServerUnavailable, so callers
    /// can tell these outcomes apart.
    /// </summary>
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
        /// Get or set the server failure counter.
        /// </summary>
        int ServerFailureCount { get; set; }

        /// <summary>
        /// Check if there is a client certificate
        /// </summary>
        bool ClientCertificateSet { get; }

        /// <summary>
        /// Sets the pinned certificates and the client certificate in one call.
        /// AddPinnedCertificate and SetClientCertificate change them one at a time afterwards.
        /// </summary>
        void Initialize(List<PinnedCertificate> pinnedCertificates, X509Certificate certificate);

        void ClearClientCertificates();

        void AddPinnedCertificate(PinnedCertificate pinnedCertificate);

        void SetClientCertificate(X509Certificate certificate);

        /// <summary>
        /// maxDelay is nullable and defaults to null, which is a different value from
        /// TimeSpan.Zero.
        /// </summary>
        Task<HttpResponseMessage> PingAsync(HttpMethod httpMethod, CancellationToken cancellationToken,
            TimeSpan? maxDelay = default(TimeSpan?));

        /// <summary>
        /// Execute a request to a web resource and deserialize the results to a <see cref="WebResponse{T}"/>.
        /// </summary>
        Task<WebResponse<T>> ExecuteAsync<T>
            (HttpMethod httpMethod,
            Uri url,
            CancellationToken cancellationToken,
            TimeSpan timeout,
            System.Collections.Specialized.NameValueCollection headers = null,
            HttpContent content = null,
             int retryCount = 3) where T : class;

        /// <summary>
        /// Query parameters are an array of pairs rather than a dictionary, so the same key may
        /// appear more than once. The array may be omitted.
        /// </summary>
        string BuildUrl(string url, KeyValuePair<string, string>[] queryParameters = null);

        /// <summary>
        /// Clear the cache for the WebView or equivalent surface used for web browsing but not authentication.
        /// </summary>
        void ClearBrowserCache();

        /// <summary>
        /// Builds a fully qualified URL for the local web resources.
        /// </summary>
        /// <returns></returns>
        string LocalUrl();

        /// <summary>
        /// Checks whether the exception is a platform web exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        bool IsPlatformWebException(Exception ex);
    }
}
