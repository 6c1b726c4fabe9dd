namespace SolraVio.Connector
{
    using System;
    using System.Threading;

    using global::SolraVio.Interface;

    /// <summary>
    /// Interface for streaming connector.
    /// </summary>
    public interface IConnector
    {
        #region Public Properties

        /// <summary>
        /// Get or set stop flag.
        /// </summary>
        CancellationToken Token { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Initialize search.
        /// </summary>
        /// <param name="info">
        /// Search info.
        /// </param>
        void Initialize(SearchInfo info);

        /// <summary>
        /// Find results by info.
        /// </summary>
        /// <param name="Callback">
        /// Action callback.
        /// </param>
        /// <param name="TotalEntryCountCallback">
        /// Callback with totalnumber of entries.
        /// </param>
        void FindTracks(Action<Track> Callback, Action<int> TotalEntryCountCallback);

        /// <summary>
        /// Find similar to track.
        /// </summary>
        /// <param name="track">
        /// Track.
        /// </param>
        /// <param name="maxcount">
        /// Max number of track in results.
        /// </param>
        /// <param name="Callback">
        /// Callback.
        /// </param>
        void FindSimularTracks(Track track, int maxcount, Action<Track> Callback);

        /// <summary>
        /// Get albums by album info.
        /// </summary>
        /// <param name="result">
        /// Connector result with addition information.
        /// </param>
        void FindAlbums(ConnectorResult result);

        /// <summary>
        /// Get albums by artist name.
        /// </summary>
        /// <param name="result">
        /// Connector result with addition information.
        /// </param>
        void FindArtists(ConnectorResult result);

        /// <summary>
        /// Get albums by artist.
        /// </summary>
        /// <param name="artist">
        /// Artist.
        /// </param>
        /// <param name="result">
        /// Connector result with addition information.
        /// </param>
        void FindArtistAlbums(Artist artist, ConnectorResult result);

        /// <summary>
        /// Get tracks by album.
        /// </summary>
        /// <param name="album">
        /// Album.
        /// </param>
        /// <param name="result">
        /// Connector result with addition information.
        /// </param>
        void FindTracksInAlbum(Album album, ConnectorResult result);

        /// <summary>
        /// Get tracks by artist.
        /// </summary>
        /// <param name="artist">
        /// Artist.
        /// </param>
        /// <param name="result">
        /// Connector result with addition information.
        /// </param>
        void FindArtistTracks(Artist artist, ConnectorResult result);
        
        /// <summary>
        /// Get additional info for artist.
        /// </summary>
        /// <param name="artist">
        /// Artist.
        /// </param>
        void GetArtistAdditionInfo(Artist artist);

        /// <summary>
        /// Get additional info for album.
        /// </summary>
        /// <param name="album">
        /// Album.
        /// </param>
        void GetAlbumAdditionInfo(Album album);

        #endregion
    }
}
