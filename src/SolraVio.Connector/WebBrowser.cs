namespace SolraVio.Connector
{
    using System.IO;
    using System.Net.Http;

    /// <summary>
    /// Fetches web pages; proxies follow the system's default setting.
    /// </summary>
    public class WebBrowser
    {
        /// <summary>
        /// User agent that iTunes sends.
        /// </summary>
        private const string ITunesUserAgent = "iTunes/12.12 (Windows; Microsoft Windows 10 x64)";

        /// <summary>
        /// The shared instance.
        /// </summary>
        private static readonly WebBrowser _instance = new WebBrowser();

        /// <summary>
        /// Client for all requests.
        /// </summary>
        private readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// Get the shared instance.
        /// </summary>
        /// <returns>
        /// The browser.
        /// </returns>
        public static WebBrowser Instance()
        {
            // Every caller gets the same instance, so all requests share one HttpClient and its
            // pooled connections.
            return _instance;
        }

        /// <summary>
        /// Get a page as text.
        /// </summary>
        /// <param name="url">
        /// Page url.
        /// </param>
        /// <returns>
        /// The page body.
        /// </returns>
        public string GetPage(string url)
        {
            // Blocks until the body is read. A non-success status throws HttpRequestException
            // instead of returning the error page.
            return _client.GetStringAsync(url).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Get a page as text, asking as iTunes does.
        /// </summary>
        /// <param name="url">
        /// Page url.
        /// </param>
        /// <returns>
        /// The page body.
        /// </returns>
        public string GetPageITunes(string url)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The agent is set on this request only, so the shared client's other requests
                // keep the default.
                request.Headers.TryAddWithoutValidation("User-Agent", ITunesUserAgent);
                using (HttpResponseMessage response = _client.Send(request))
                {
                    // Throws on a non-success status. The using blocks still dispose the response
                    // and the request.
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Get a page as a stream.
        /// </summary>
        /// <param name="url">
        /// Page url.
        /// </param>
        /// <returns>
        /// The page body.
        /// </returns>
        public Stream GetPageStream(string url)
        {
            // The caller owns the returned stream and must dispose it.
            return _client.GetStreamAsync(url).GetAwaiter().GetResult();
        }
    }
}
