// Stand-in web server for the Last.fm API (ws.audioscrobbler.com) and the iTunes Search API (itunes.apple.com),
// which these machines cannot reach. Clients reach it as their HTTP proxy, so each request carries the whole url;
// the host tells the services apart. Every answer is computed from a catalogue file.
namespace MusicServices
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// The stand-in server.
    /// </summary>
    public static class MusicServer
    {
        /// <summary>
        /// Start: dotnet run --project stubs/MusicServices -- port [catalogue file].
        /// </summary>
        /// <param name="args">
        /// Port and catalogue file.
        /// </param>
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Start(port, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
            Console.WriteLine("Last.fm and iTunes stand-in: http_proxy=http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Start serving in the background.
        /// </summary>
        /// <param name="port">
        /// Port.
        /// </param>
        /// <param name="cataloguePath">
        /// Catalogue file.
        /// </param>
        /// <returns>
        /// The listener, to stop it.
        /// </returns>
        public static HttpListener Start(int port, string cataloguePath)
        {
            Catalogue catalogue = Catalogue.Load(cataloguePath);
            LastFmService lastFm = new LastFmService(catalogue);
            ITunesService iTunes = new ITunesService(catalogue);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Serve(lastFm, iTunes, context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Answer one request.
        /// </summary>
        /// <param name="lastFm">
        /// The Last.fm service.
        /// </param>
        /// <param name="iTunes">
        /// The iTunes service.
        /// </param>
        /// <param name="context">
        /// Request and response.
        /// </param>
        private static void Serve(LastFmService lastFm, ITunesService iTunes, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            (int Status, string Type, string Body) answer;
            try
            {
                switch (request.Url.Host)
                {
                    case "ws.audioscrobbler.com":
                        answer = lastFm.Answer(request.QueryString);
                        break;
                    case "itunes.apple.com":
                        answer = iTunes.Answer(request.Url.AbsolutePath, request.QueryString);
                        break;
                    default:
                        answer = (404, "text/plain", "unknown host " + request.Url.Host);
                        break;
                }
            }
            catch (Exception e)
            {
                answer = (500, "text/plain", e.ToString());
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.Body);
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = answer.Type + "; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
