namespace SolraVio.Connector.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;

    using MusicServices;

    using Xunit;

    /// <summary>
    /// Starts the Last.fm and iTunes stand-in on a free port as the HTTP proxy, with a Last.fm key set.
    /// </summary>
    public sealed class ServicesFixture : IDisposable
    {
        private readonly HttpListener _listener;

        public ServicesFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = MusicServer.Start(port, Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
            WebRequest.DefaultWebProxy = HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("LASTFM_API_KEY", "test-key");
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>
    /// Tests that use the stand-in, one at a time.
    /// </summary>
    [CollectionDefinition("Services")]
    public class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
    }
}
