// A caller of the connectors: dotnet run --project example -- <local|lastfm|itunes> <keyword> [library file]
namespace Example
{
    using System;
    using System.Collections;

    using SolraVio.Connector;
    using SolraVio.Interface;
    using SolraVio.LocalMusicStorage;

    /// <summary>
    /// Searches one source and prints the first page of tracks, albums and artists.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args">
        /// Source, keyword and, for local, the library file.
        /// </param>
        /// <returns>
        /// Exit code.
        /// </returns>
        public static int Main(string[] args)
        {
            IConnector connector = args.Length < 2 ? null
                : args[0] == "local" ? new LocalConnector()
                : args[0] == "lastfm" ? new LastFmConnector()
                : args[0] == "itunes" ? (IConnector)new ITunesConnector()
                : null;
            if (connector == null)
            {
                Console.Error.WriteLine("usage: <local|lastfm|itunes> <keyword> [library file]");
                return 2;
            }
            if (args.Length > 2)
            {
                LocalMusicStorageDB.DatabasePath = args[2];
            }
            connector.Initialize(new SearchInfo { Keyword = args[1], Limit = 10 });

            connector.FindTracks(
                t => Console.WriteLine("  {0} - {1} [{2}] {3}:{4:00}", t.RelatedArtist.ArtistName, t.TrackName, t.RelatedAlbum.AlbumName, t.Duration / 60, t.Duration % 60),
                total => Console.WriteLine("Tracks ({0} in all):", total));

            ConnectorResult albums = new ConnectorResult();
            connector.FindAlbums(albums);
            Print("Albums", albums, a => ((Album)a).RelatedArtist.ArtistName + " - " + ((Album)a).AlbumName);

            ConnectorResult artists = new ConnectorResult();
            connector.FindArtists(artists);
            Print("Artists", artists, a => ((Artist)a).ArtistName);
            return 0;
        }

        /// <summary>
        /// Print one page of results.
        /// </summary>
        private static void Print(string title, ConnectorResult result, Func<object, string> describe)
        {
            IList entries = (IList)result.Entries;
            Console.WriteLine("{0}{1}:", title, result.TotalNumber > 0 ? " (" + result.TotalNumber + " in all)" : string.Empty);
            foreach (object entry in entries)
            {
                Console.WriteLine("  " + describe(entry));
            }
        }
    }
}
