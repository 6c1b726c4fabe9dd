/*
 * Answers search and browse requests from a local music database through the IConnector contract.
 * Initialize stores the SearchInfo and clears the three caches. On its first call, each Find
 * method runs one query through LocalMusicStorageDB, fills the track, album or artist list, and
 * then hands it out in slices of SearchInfo.Limit over later calls. Keyword searches read rows
 * sorted by a score the database computes and stop at the first row below 0.8, while browse
 * methods select rows by exact artist or album name. FindTracks, FindTracksInAlbum and
 * FindArtistTracks share the track cache and its page counter, and FindAlbums and FindArtistAlbums
 * share the album cache, so switching between these calls needs Initialize in between.
 */
namespace SolraVio.Connector
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.Threading;

    using SolraVio.LocalMusicStorage;
    using SolraVio.Misc;
    using SolraVio.Tools;

    using global::SolraVio.Interface;

    using SimMetrics.Net.API;
    using SimMetrics.Net.Metric;

    /// <summary>
    /// Connector to local machine.
    /// </summary>
    public class LocalConnector : IConnector
    {
        #region Constants

        /// <summary>
        /// Threshold for track to find.
        /// </summary>
        private const double FindTrackSimilarityThreshold = 0.8;

        #endregion

        #region Fields

        /// <summary>
        /// Cache for search info.
        /// </summary>
        private SearchInfo _searchInfo;

        /// <summary>
        /// Cache for tracks.
        /// </summary>
        private List<Track> _tracks;

        /// <summary>
        /// Page number for track.
        /// </summary>
        private int _pageTrack;

        /// <summary>
        /// Cache for albumes.
        /// </summary>
        private List<Album> _albums;

        /// <summary>
        /// Page number for album.
        /// </summary>
        private int _pageAlbum;

        /// <summary>
        /// Cache for artists.
        /// </summary>
        private List<Artist> _artists;

        /// <summary>
        /// Page number for artist.
        /// </summary>
        private int _pageArtist;

        /// <summary>
        /// Similarity threshold for duplicate tracks.
        /// </summary>
        private const double SimilarityTreshold = 0.79;
        #endregion

        /// <summary>
        /// Cancellation token.
        /// </summary>
        public CancellationToken Token { get; set; }

        /// <summary>
        /// Used only by the duplicate check in FindTracks, where a pair of titles and a pair of
        /// artist names must each score above SimilarityTreshold to count as the same song.
        /// </summary>
        private AbstractStringMetric _levensteinMetric = new Levenstein();

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalConnector"/> class.
        /// </summary>
        public LocalConnector()
        {
            // A null cache tells each Find method to run its query on the next call. Every Find
            // method reads _searchInfo for Limit or Keyword, so Initialize must run before the
            // first search.
            _tracks = null;
            _pageTrack = 0;
            _pageAlbum = 0;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialize connector.
        /// </summary>
        /// <param name="info">
        /// Search info.
        /// </param>
        public void Initialize(SearchInfo info)
        {
            // Dropping all three caches makes the next Find call of any kind query again from page
            // zero with the new keyword and limit. Without this, a call that shares a cache would
            // keep paging through the previous results.
            this._searchInfo = info;
            this._tracks = null;
            this._albums = null;
            this._artists = null;
        }

        /// <summary>
        /// Find tracks.
        /// </summary>
        /// <param name="Callback">
        /// Callback for find.
        /// </param>
        /// <param name="TotalEntryCountCallback">
        /// Callback for total number of matching items.
        /// </param>
        public void FindTracks(Action<Track> Callback, Action<int> TotalEntryCountCallback)
        {
            // The list is built only when the cache is null: on the first call after Initialize,
            // or after the previous pass has handed out its last page.
            if (_tracks == null)
            {
                _tracks = new List<Track>();
                _pageTrack = 0;
                using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
                {
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        // The database computes the score s for every row and sorts it in
                        // descending order, so all rows at or above the threshold come first.
                        // Among equal scores the higher bitrate comes first, which decides which
                        // copy survives the duplicate check below.
                        command.CommandText = "SELECT path,ar,al,t,duration,bitrate,SmartTrackSearch(artist,album,title,?) as s FROM files DESC ORDER BY s DESC,bitrate DESC";
                        // A null keyword is sent as an empty string. Any other keyword is
                        // lowercased with the invariant culture, so the result does not depend on
                        // the machine's locale.
                        command.AddParameter(_searchInfo.Keyword == null ? string.Empty : _searchInfo.Keyword.ToLower(CultureInfo.InvariantCulture));

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Throws OperationCanceledException as soon as the token is
                                // cancelled. Any tracks already added stay in the non-null _tracks
                                // list until Initialize clears it.
                                Token.ThrowIfCancellationRequested();
                                // Column 6 is the score. Because rows arrive sorted by score in
                                // descending order, the first row below 0.8 means every later row
                                // is lower too, so the loop stops there instead of reading the
                                // rest of the table.
                                if (reader.GetDouble(6) < FindTrackSimilarityThreshold)
                                {
                                    break;
                                }
                                string artist = reader.GetString(1);
                                string album = reader.GetString(2);
                                string title = reader.GetString(3);
                                // The duration column is stored in ticks and is turned into whole
                                // seconds below by integer division, which truncates:
                                // 2,009,999,999 ticks / 10,000,000 gives 200 seconds.
                                long duration = reader.GetInt64(4);
                                Artist a = new Artist { ArtistName = artist };
                                Track track = new Track
                                    {
                                        Url = reader.GetString(0), RelatedArtist = a, RelatedAlbum = new Album { AlbumName = album, RelatedArtist = a}, TrackName = title, Duration = (int)(duration / TimeSpan.TicksPerSecond)
                                    };

                                // A row counts as a duplicate when an already-kept track has a
                                // title similarity above 0.79, an artist similarity above 0.79,
                                // and exactly the same duration in seconds. The first row wins, so
                                // the copy with the higher score or bitrate is kept. Each new row
                                // is compared against every kept track.
                                if (!_tracks.Exists(x => _levensteinMetric.GetSimilarity(x.TrackName, track.TrackName) > SimilarityTreshold && _levensteinMetric.GetSimilarity(x.RelatedArtist.ArtistName, track.RelatedArtist.ArtistName) > SimilarityTreshold && x.Duration == track.Duration))
                                {
                                    _tracks.Add(track);
                                }
                            }
                        }
                    }
                }
            }
            // The count reported is the number of tracks left after removing duplicates, not the
            // number of rows the query returned.
            TotalEntryCountCallback(_tracks.Count);
            // Hands out one page starting at _pageTrack. For example, with Limit 20 and 45 tracks,
            // three calls deliver items 0–19, 20–39 and 40–44.
            for (int i = _pageTrack; i < _pageTrack + _searchInfo.Limit && i < _tracks.Count; i ++)
            {
                // If cancellation is raised partway through a page, _pageTrack has not yet
                // advanced, so the next call starts the same page again.
                Token.ThrowIfCancellationRequested();
                Callback(_tracks[i]);
            }
            // The page counter moves forward by Limit even on a short last page. In the 45-track
            // example it reaches 60 after the third call.
            _pageTrack += _searchInfo.Limit;
            // Once every item has been handed out, clearing the cache makes the next call run the
            // query again and start over at page zero. An empty result is cleared on its first
            // call, because 0 >= 0 when Limit is 0, and Limit >= 0 otherwise.
            if (_pageTrack >= _tracks.Count)
            {
                _tracks = null;
            }
        }

        /// <summary>
        /// Find albums.
        /// </summary>
        /// <param name="result">
        /// Connector result structure.
        /// </param>
        public void FindAlbums(ConnectorResult result)
        {
            // Shares _albums and _pageAlbum with FindArtistAlbums, so whichever of the two fills
            // the cache first decides the list the other pages through until the cache is cleared.
            if (_albums == null)
            {
                _albums = new List<Album>();
                // Albums are kept unique by exact, case-sensitive name alone. If two artists have
                // albums with the same name, the higher-scoring row's artist is the one kept.
                HashSet<string> albumNames = new HashSet<string>();
                _pageAlbum = 0;
                using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
                {
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        // Passes an empty title to the scoring function so that only artist and
                        // album are matched against the keyword. Rows are sorted by score in
                        // descending order for the early stop below.
                        command.CommandText = "SELECT ar,al,SmartTrackSearch(artist,album,'',?) as s FROM files DESC ORDER BY s DESC";
                        command.AddParameter(_searchInfo.Keyword == null ? string.Empty : _searchInfo.Keyword.ToLower(CultureInfo.InvariantCulture));

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Token.ThrowIfCancellationRequested();
                                // Column 2 is the score here. As in FindTracks, the first row
                                // below 0.8 ends the scan because every later row scores lower.
                                if (reader.GetDouble(2) < FindTrackSimilarityThreshold)
                                {
                                    break;
                                }
                                string albumName = reader.GetString(1);
                                // Each track of an album produces its own row, so this check
                                // collapses them into a single album entry.
                                if (!albumNames.Contains(albumName))
                                {
                                    string artist = reader.GetString(0);
                                    Album album = new Album
                                                      {
                                                          AlbumName = albumName,
                                                          RelatedArtist = new Artist
                                                                              {
                                                                                  ArtistName = artist
                                                                              }
                                                      };
                                    _albums.Add(album);
                                    albumNames.Add(albumName);
                                }
                            }
                        }
                    }
                }
            }
            // Reports the size of the whole deduplicated list, not just the page returned in
            // Entries.
            result.TotalNumber = _albums.Count;
            // The capacity is only a size hint. The page can be shorter, or empty once the start
            // index is past the end of the list.
            List<Album> res = new List<Album>(_searchInfo.Limit);
            for (int i = _pageAlbum; i < _pageAlbum + _searchInfo.Limit && i < _albums.Count; i++)
            {
                Token.ThrowIfCancellationRequested();
                res.Add(_albums[i]);
            }
            // Entries gets a new list for each call, so later pages do not change a page the
            // caller already holds.
            result.Entries = res;
            _pageAlbum += _searchInfo.Limit;
            // Clears the cache once the last album has been handed out, so the next call queries
            // again from the first page.
            if (_pageAlbum >= _albums.Count)
            {
                _albums = null;
            }
        }

        /// <summary>
        /// Find tracks in album.
        /// </summary>
        /// <param name="Al">
        /// Album.
        /// </param>
        /// <param name="r">
        /// Callbacks.
        /// </param>
        public void FindTracksInAlbum(Album Al, ConnectorResult r)
        {
            // Reuses the shared track cache, so a track list that FindTracks or FindArtistTracks
            // left half-paged is served here instead of this album, unless Initialize ran first.
            if (_tracks == null)
            {
                _tracks = new List<Track>();
                _pageTrack = 0;
                using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
                {
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        // Exact match on both artist and album name, with no score or ORDER BY
                        // clause, so tracks come in whatever order the database returns them. No
                        // duplicate check is applied.
                        command.CommandText = "SELECT path,ar,al,t,duration FROM files WHERE ar=? AND al=?";
                        command.AddParameter(Al.RelatedArtist.ArtistName);
                        command.AddParameter(Al.AlbumName);

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Token.ThrowIfCancellationRequested();
                                string artist = reader.GetString(1);
                                string album = reader.GetString(2);
                                string title = reader.GetString(3);
                                long duration = reader.GetInt64(4);
                                Artist a = new Artist { ArtistName = artist };
                                Track track = new Track
                                                  {
                                                      Url = reader.GetString(0), RelatedArtist = a, RelatedAlbum = new Album{AlbumName=album,RelatedArtist =a},TrackName=title,Duration=(int)(duration / TimeSpan.TicksPerSecond)
                                                  };
                                _tracks.Add(track);
                            }
                        }
                    }
                }
            }
            // Equals the number of rows that matched, because every row becomes a track.
            r.TotalNumber = _tracks.Count;
            List<Track> res = new List<Track>();
            for (int i = _pageTrack; i < _pageTrack + _searchInfo.Limit && i < _tracks.Count; i++)
            {
                Token.ThrowIfCancellationRequested();
                res.Add(_tracks[i]);
            }
            r.Entries = res;
            _pageTrack += _searchInfo.Limit;
            if (_pageTrack >= _tracks.Count)
            {
                _tracks = null;
            }
        }

        /// <summary>
        /// Find artists.
        /// </summary>
        /// <param name="result">
        /// Callbacks.
        /// </param>
        public void FindArtists(ConnectorResult result)
        {
            // On its first call, fills the artist cache with names whose similarity to the keyword
            // is at least 0.8. Later calls page through that cache until it is used up.
            if (_artists == null)
            {
                _artists = new List<Artist>();
                HashSet<string> artistNames = new HashSet<string>();
                _pageArtist = 0;
                using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
                {
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        // The artist column is scored against the lowercased keyword by a database
                        // function, and rows are sorted by score in descending order so the loop
                        // can stop early.
                        command.CommandText = "SELECT ar,SmithWatermanCompare(artist,?) as s FROM files DESC ORDER BY s DESC";
                        command.AddParameter(_searchInfo.Keyword == null ? string.Empty : _searchInfo.Keyword.ToLower(CultureInfo.InvariantCulture));

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Token.ThrowIfCancellationRequested();
                                // Column 1 is the score in this query. Hitting the first row below
                                // 0.8 ends the scan.
                                if (reader.GetDouble(1) < FindTrackSimilarityThreshold)
                                {
                                    break;
                                }
                                string artistName = reader.GetString(0);
                                // The query returns one row per file, so the same artist appears
                                // many times. The set keeps only the first occurrence of each
                                // exact, case-sensitive name.
                                if (!artistNames.Contains(artistName))
                                {
                                    Artist artist = new Artist { ArtistName = artistName };
                                    _artists.Add(artist);
                                    artistNames.Add(artistName);
                                }
                            }
                        }
                    }
                }
            }
            // Reports the full count of distinct artists. Entries below receives only the current
            // page.
            result.TotalNumber = _artists.Count;
            List<Artist> res = new List<Artist>(_searchInfo.Limit);
            for (int i = _pageArtist; i < _pageArtist + _searchInfo.Limit && i < _artists.Count; i++)
            {
                Token.ThrowIfCancellationRequested();
                res.Add(_artists[i]);
            }
            result.Entries = res;
            _pageArtist += _searchInfo.Limit;
            if (_pageArtist >= _artists.Count)
            {
                _artists = null;
            }
        }

        /// <summary>
        /// Find albums by artist.
        /// </summary>
        /// <param name="ar">
        /// Artist.
        /// </param>
        /// <param name="r">
        /// Callbacks.
        /// </param>
        public void FindArtistAlbums(Artist ar, ConnectorResult r)
        {
            // Shares the album cache with FindAlbums, so results left over from a keyword album
            // search are paged here unless Initialize has cleared them.
            if (_albums == null)
            {
                _albums = new List<Album>();
                HashSet<string> albumNames = new HashSet<string>();
                _pageAlbum = 0;
                using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
                {
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        // Selects every file whose artist column exactly equals the given name. No
                        // score is used, so there is no early stop, and the set below removes
                        // repeated albums.
                        command.CommandText = "SELECT ar,al FROM files WHERE ar=?";
                        command.AddParameter(ar.ArtistName);

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Token.ThrowIfCancellationRequested();
                                string albumName = reader.GetString(1);
                                // Albums are unique by name within this artist. Each file of an
                                // album produces its own row, but only the first one creates the
                                // entry.
                                if (!albumNames.Contains(albumName))
                                {
                                    string artist = reader.GetString(0);
                                    Album album = new Album
                                                      {
                                                          AlbumName = albumName,
                                                          RelatedArtist = new Artist
                                                                              {
                                                                                  ArtistName = artist
                                                                              }
                                                      };
                                    _albums.Add(album);
                                    albumNames.Add(albumName);
                                }
                            }
                        }
                    }
                }
            }
            r.TotalNumber = _albums.Count;
            List<Album> res = new List<Album>(_searchInfo.Limit);
            for (int i = _pageAlbum; i < _pageAlbum + _searchInfo.Limit && i < _albums.Count; i++)
            {
                Token.ThrowIfCancellationRequested();
                res.Add(_albums[i]);
            }
            r.Entries = res;
            _pageAlbum += _searchInfo.Limit;
            if (_pageAlbum >= _albums.Count)
            {
                _albums = null;
            }
        }

        /// <summary>
        /// Find tracks by artist.
        /// </summary>
        /// <param name="ar">
        /// Artist.
        /// </param>
        /// <param name="r">
        /// Callbacks.
        /// </param>
        public void FindArtistTracks(Artist ar, ConnectorResult r)
        {
            // Shares the track cache and page counter with FindTracks and FindTracksInAlbum. This
            // keeps working correctly only if Initialize runs before switching from one of them to
            // this method.
            if (_tracks == null)
            {
                _tracks = new List<Track>();
                _pageTrack = 0;
                using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
                {
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        // Exact match on the artist column, with no score, ordering or duplicate
                        // check. Every file by the artist becomes one track.
                        command.CommandText = "SELECT path,ar,al,t,duration FROM files WHERE ar=?";
                        command.AddParameter(ar.ArtistName);

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Token.ThrowIfCancellationRequested();
                                string artist = reader.GetString(1);
                                string album = reader.GetString(2);
                                string title = reader.GetString(3);
                                long duration = reader.GetInt64(4);
                                Artist a = new Artist { ArtistName = artist };
                                Track track = new Track
                                {
                                    Url = reader.GetString(0),
                                    RelatedArtist = a,
                                    RelatedAlbum = new Album { AlbumName = album, RelatedArtist = a },
                                    TrackName = title,
                                    Duration = (int)(duration / TimeSpan.TicksPerSecond)
                                };
                                _tracks.Add(track);
                            }
                        }
                    }
                }
            }
            // Total number of files for the artist. Entries receives at most Limit of them,
            // starting at _pageTrack.
            r.TotalNumber = _tracks.Count;
            List<Track> res = new List<Track>();
            for (int i = _pageTrack; i < _pageTrack + _searchInfo.Limit && i < _tracks.Count; i++)
            {
                Token.ThrowIfCancellationRequested();
                res.Add(_tracks[i]);
            }
            r.Entries = res;
            // After the final page the cache is cleared, so a further call rebuilds the list and
            // starts again at the first page.
            _pageTrack += _searchInfo.Limit;
            if (_pageTrack >= _tracks.Count)
            {
                _tracks = null;
            }
        }

        /// <summary>
        /// Find similar tracks.
        /// </summary>
        /// <param name="t">
        /// Track.
        /// </param>
        /// <param name="maxcount">
        /// Maximum result count.
        /// </param>
        /// <param name="Callback">
        /// Callback.
        /// </param>
        public void FindSimularTracks(Track t, int maxcount, Action<Track> Callback)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get additional info.
        /// </summary>
        /// <param name="Artist">
        /// Artist.
        /// </param>
        public void GetArtistAdditionInfo(Artist Artist)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get addition info.
        /// </summary>
        /// <param name="Album">
        /// Album.
        /// </param>
        public void GetAlbumAdditionInfo(Album Album)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
