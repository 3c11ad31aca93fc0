using System.Net.Http;
using System.Threading;

namespace EvnoLio
{
    /// <summary>
    /// Provides a preconfigured <see cref="HttpClient"/> instance.
    /// </summary>
    public static class HttpClientFactory
    {
        /// <summary>
        /// One client is shared process-wide so its connections are reused.
        /// </summary>
        private static readonly HttpClient _httpClient;

        static HttpClientFactory()
        {
            // Cookies and redirects are turned off at this level, so cookie handling is left to
            // the outer handler and redirects reach the handlers unchanged.
            var innerHandler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip,
                MaxConnectionsPerServer = 20,
                AllowAutoRedirect = false,
                UseDefaultCredentials = false,
                PreAuthenticate = false,
                UseCookies = false
            };

            // Handler order matters: the cookie handler sits outermost and the retry handler runs
            // inside it for each request.
            var retryHandler = new RetryHandler(innerHandler); // wraps the inner handler
            var cloudFrontHandler = new CloudFrontCookieHandler(retryHandler); // wraps the retry handler
            
            
            // The timeout is infinite, so a stalled request is bounded only by the handlers or the
            // caller's cancellation.
            _httpClient = new HttpClient(cloudFrontHandler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }
        
        /// <summary>
        /// Gets a shared, preconfigured <see cref="HttpClient"/>.
        /// </summary>
        public static HttpClient GetClient() => _httpClient;
    }
}
