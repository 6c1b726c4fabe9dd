/*
 * Creates connectors and collects their results for the tests: FindTracks is driven through its
 * two callbacks, and the other searches fill a ConnectorResult.
 */
namespace SolraVio.Connector.Tests
{
    using System;
    using System.Collections.Generic;

    using SolraVio.Interface;

    /// <summary>
    /// Calls connectors as the search program does.
    /// </summary>
    internal static class Search
    {
        /// <summary>
        /// Initialize must run before any Find call, so each connector leaves here with the keyword
        /// and limit already applied.
        /// </summary>
        public static T Connector<T>(string keyword, int limit = 10) where T : IConnector, new()
        {
            T connector = new T();
            connector.Initialize(new SearchInfo { Keyword = keyword, Limit = limit });
            return connector;
        }

        public static List<Track> Tracks(IConnector connector, out int total)
        {
            List<Track> tracks = new List<Track>();
            int count = -1;
            // The lock keeps the list intact if the track callback runs on several threads.
            connector.FindTracks(t => { lock (tracks) tracks.Add(t); }, n => count = n);
            // The total stays -1 if the count callback never runs, and it is read as soon as
            // FindTracks returns.
            total = count;
            return tracks;
        }

        public static List<T> Entries<T>(Action<ConnectorResult> find, out int total)
        {
            ConnectorResult result = new ConnectorResult();
            find(result);
            total = result.TotalNumber;
            // The cast throws if Entries is not a List of exactly T.
            return (List<T>)result.Entries;
        }

        public static List<T> Entries<T>(Action<ConnectorResult> find)
        {
            int total;
            return Entries<T>(find, out total);
        }

        public static string Describe(Track t)
        {
            // For example, this gives "Copper Owls/Timber Road/River Stones/203".
            return t.RelatedArtist.ArtistName + "/" + t.RelatedAlbum.AlbumName + "/" + t.TrackName + "/" + t.Duration;
        }
    }
}
