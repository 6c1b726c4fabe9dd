/*
 * Queries the Last.fm web service for tracks, albums and artists and turns the responses into
 * Track, Album and Artist objects for the IConnector caller. Initialize must supply the SearchInfo
 * before the keyword searches run. Those searches keep per-instance page counters, so each
 * repeated call asks for the next page. Most JSON requests get up to three attempts with errors
 * swallowed, while the artist-track, similar-track and additional-info methods load XML instead.
 * Found tracks are completed one at a time by a further track-info request and reported through a
 * shared callback field. Albums get their release date filled in by background tasks that nobody
 * waits for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using SolraVio.Interface;
using System.Threading.Tasks;
using System.Net;
using System.Threading;
using SolraVio.Downloader.Logic.Search;
using System.Text.RegularExpressions;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using SharpJSON;

namespace SolraVio.Connector
{
    public class LastFmConnector : IConnector
    {
        #region Constructor

        public LastFmConnector() { }

        #endregion

        #region Fields

        /// <summary>
        /// Every request URL starts with this prefix. Because it ends in "?", callers of
        /// GenerateRequest pass a query that begins directly with the first parameter, for example
        /// "method=track.search&amp;...".
        /// </summary>
        private static string BaseUrl = "http://ws.audioscrobbler.com/2.0/?";

        /// <summary>
        /// Set only by Initialize. FindTracks, FindAlbums and FindArtists read Keyword and Limit
        /// from it, so they need Initialize to have run first or they fail on the null reference.
        /// </summary>
        private SearchInfo SearchInfo;

        /// <summary>
        /// Used for both Timeout and ReadWriteTimeout of every HttpWebRequest here, so one slow
        /// attempt can wait up to ten seconds in each phase before the retry loop moves on.
        /// </summary>
        private const int DefaultRequestTimeout = 10000; // ms

        /// <summary>
        /// Next page number for track.search. FindTracks sends the current value and then
        /// increments it, so the first call asks for page 1, the second for page 2, and so on for
        /// the life of the instance.
        /// </summary>
        private int PageTrack = 1;

        /// <summary>
        /// Same post-increment paging as PageTrack, for album.search in FindAlbums.
        /// </summary>
        private int PageAlbum = 1;

        /// <summary>
        /// Same post-increment paging, for artist.search in FindArtists.
        /// </summary>
        private int PageArtist = 1;

        /// <summary>
        /// Receives every track produced by the ProcessTracks overloads. FindTracks and
        /// FindSimularTracks both overwrite it, so as shared instance state a later call replaces
        /// the callback used by one still in progress.
        /// </summary>
        private Action<Track> TrackFoundCallback;

        /// <summary>
        /// Score above which two names count as the same entry during de-duplication. The
        /// Levenshtein similarity is one minus the edit distance over the longer length. "Help"
        /// against "Help!" gives 1 - 1/5 = 0.8 and is a duplicate, while "Help" against "Hello"
        /// gives 1 - 2/5 = 0.6 and is kept.
        /// </summary>
        private const double SimilarityTreshold = 0.79;

        /// <summary>
        /// Number of attempts each retrying request loop makes before giving up with a null result.
        /// </summary>
        private const int DefaultTriesCount = 3;

        /// <summary>
        /// Refifies information like "blabla (explicit_library_version)". e.g. "album version", "explicit version" etc.
        /// </summary>
        private Regex _versionRegex = new Regex(@"\(.*(explicit|album|clean).*\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Scores pairs of names from 0 to 1 for every duplicate check against SimilarityTreshold.
        /// </summary>
        private AbstractStringMetric _levensteinMetric = new SimMetrics.Net.Metric.Levenstein();

        #endregion

        #region Properties

        /// <summary>
        /// Only FindTracks checks this token, once, after the download and before any track is
        /// completed. A default token never signals cancellation, so without setting it searches
        /// run to the end.
        /// </summary>
        public CancellationToken Token { get; set; }

        #endregion

        #region Methods

        #region IConnector

        /// <summary>
        /// Must run before the keyword searches. It only stores the reference, so later changes to
        /// the same SearchInfo object are seen by later searches.
        /// </summary>
        public void Initialize(SearchInfo info)
        {
            SearchInfo = info;
        }

        /// <summary>
        /// Downloads one page of track.search results and reports the total match count. It then
        /// completes each track and reports it through Callback, blocking until the whole page is
        /// done.
        /// </summary>
        public void FindTracks(Action<Track> Callback, Action<int> TotalEntryCountCallback)
        {
            // The keyword is URL-escaped, and the limit comes straight from SearchInfo.
            var request = GenerateRequest("method=track.search&track=" + System.Uri.EscapeDataString(SearchInfo.Keyword) + "&page=" + (PageTrack++) + "&limit=" + SearchInfo.Limit);
            request += "&format=json";
            SharpJSON.JSONArray jsonTracks = null;
            int tries = 0;
            // Up to DefaultTriesCount attempts. Any failure, whether from the network, the JSON
            // parse or a missing key, clears jsonTracks so the loop tries again; after the last
            // failure jsonTracks stays null.
            do
            {
                tries++;

                try
                {
                    var wr = WebRequest.Create(request) as HttpWebRequest;
                wr.Timeout = DefaultRequestTimeout;
                    wr.ReadWriteTimeout = DefaultRequestTimeout;

                    // Get the response.
                    using (WebResponse response = wr.GetResponse())
                    {
                        // Open the stream using a StreamReader for easy access.
                        string responseFromServer = string.Empty;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // Read the content.
                        responseFromServer = reader.ReadToEnd();
                    }

                        var jsonObject = new JSONObject(responseFromServer);
                        var jsonResults = jsonObject.GetJSONObject("results");
                        jsonTracks = jsonResults.GetJSONObject("trackmatches").GetJSONArray("track");
                        int totalResults = jsonResults.GetInt("opensearch:totalResults");
                        // Called inside the try, so it runs once per successful attempt. An
                        // exception thrown by the callback also counts as a failed attempt and
                        // triggers a new request.
                        TotalEntryCountCallback(totalResults);
                    }

                }
                catch (Exception)
                {
                    jsonTracks = null;
                }
                
            }
            while (tries < DefaultTriesCount && jsonTracks == null);

            // Stored before ProcessTracks because the track tasks read the field, not the
            // parameter.
            TrackFoundCallback = Callback;

            // A cancelled token raises OperationCanceledException here, before any per-track
            // request is made.
            Token.ThrowIfCancellationRequested();

            // parse tracks
            ProcessTracks(jsonTracks);
        }

        /// <summary>
        /// Fetches one page of album.search results into result, setting TotalNumber from the
        /// response and Entries to the de-duplicated albums. When every attempt fails, Entries is
        /// an empty list and TotalNumber keeps whatever it had.
        /// </summary>
        public void FindAlbums(ConnectorResult result)
        {
            var request = GenerateRequest("method=album.search&album=" + System.Uri.EscapeDataString(SearchInfo.Keyword) + "&page=" + (PageAlbum++) + "&limit=" + SearchInfo.Limit);
            request += "&format=json";

            int tries = 0;
            SharpJSON.JSONArray jsonAlbums = null;
            do
            {
                tries++;
                try
                {
                    var wr = WebRequest.Create(request) as HttpWebRequest;
                    wr.Timeout = DefaultRequestTimeout;
                    wr.ReadWriteTimeout = DefaultRequestTimeout;

                    // Get the response.
                    using (WebResponse response = wr.GetResponse())
                    {
                        // Open the stream using a StreamReader for easy access.
                        string responseFromServer = string.Empty;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                        var jsonObject = new SharpJSON.JSONObject(responseFromServer);
                        var jsonResults = jsonObject.GetJSONObject("results");
                        int totalResults = jsonResults.GetInt("opensearch:totalResults");
                        result.TotalNumber = totalResults;
                        // TotalNumber is set before the album array is read, so an attempt that
                        // fails on the array still leaves the count from that response.
                        jsonAlbums = jsonResults.GetJSONObject("albummatches").GetJSONArray("album");
                    }
                }
                catch (Exception)
                {
                }

            } while (tries < DefaultTriesCount && jsonAlbums == null);

            List<Album> albums = new List<Album>();
            // After the last failed attempt the caller still gets a non-null, empty Entries list.
            if (jsonAlbums == null)
            {
                result.Entries = albums;
                return;
            }

            // ParseJsonAlbums also starts a background release-date lookup for each album, so
            // ReleaseDate may change after this method returns.
            albums = ParseJsonAlbums(jsonAlbums);

            result.Entries = albums;
        }

        /// <summary>
        /// Same pattern as FindAlbums for artist.search, using PageArtist for paging and
        /// artistmatches for the list.
        /// </summary>
        public void FindArtists(ConnectorResult result)
        {
            var request = GenerateRequest("method=artist.search&artist=" + System.Uri.EscapeDataString(SearchInfo.Keyword) + "&page=" + (PageArtist++) + "&limit=" + SearchInfo.Limit);
            request += "&format=json";
            int tries = 0;
            SharpJSON.JSONArray jsonArtists = null;
            do
            {
                tries++;
                try
                {
                    var wr = WebRequest.Create(request) as HttpWebRequest;
                    wr.Timeout = DefaultRequestTimeout;
                    wr.ReadWriteTimeout = DefaultRequestTimeout;

                    // Get the response.
                    using (WebResponse response = wr.GetResponse())
                    {
                        // Open the stream using a StreamReader for easy access.
                        string responseFromServer = string.Empty;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                        var jsonObject = new SharpJSON.JSONObject(responseFromServer);
                        var jsonResults = jsonObject.GetJSONObject("results");
                        int totalResults = jsonResults.GetInt("opensearch:totalResults");
                        result.TotalNumber = totalResults;
                        jsonArtists = jsonResults.GetJSONObject("artistmatches").GetJSONArray("artist");
                    }
                }
                catch (Exception)
                {
                }
            } while (tries < DefaultTriesCount && jsonArtists == null);

            List<Artist> artists = new List<Artist>();
            if (jsonArtists == null)
            {
                result.Entries = artists;
                return;
            }

            artists = ParseJsonArtists(jsonArtists);

            result.Entries = artists;
        }

        /// <summary>
        /// Builds Artist objects from artist.search JSON. It skips any entry that throws while
        /// being read and any whose name scores above SimilarityTreshold against one already kept.
        /// Only earlier kept artists are compared, so the first of several near-identical names
        /// wins.
        /// </summary>
        private List<Artist> ParseJsonArtists(JSONArray jsonArtists)
        {
            var artists = new List<Artist>();
            // parse artists
            for (int i = 0; i < jsonArtists.Length; i++)
            {
                JSONObject jsonArtist = jsonArtists.GetJSONObject(i);

                try
                {
                    var a = new Artist()
                    {
                        ArtistName = jsonArtist.GetString("name"),
                        Mbid = jsonArtist.GetString("mbid"),
                        Url = jsonArtist.GetString("url")
                    };
                    var jsonImage = jsonArtist.GetJSONArray("image");
                    // The last entry of the image array supplies the preview URL. An entry without
                    // an image array throws here and is dropped by the catch.
                    var jsonPreview = jsonImage.GetJSONObject(jsonImage.Length - 1).GetString("#text");
                    a.PreviewUrl = jsonPreview;

                    // check if artist with the same name not exists
                    if (!artists.Exists(x => _levensteinMetric.GetSimilarity(x.ArtistName, a.ArtistName) > SimilarityTreshold))
                    {
                        artists.Add(a);
                    }
                }
                catch (Exception)
                {
                }
            }
            return artists;
        }

        /// <summary>
        /// Loads album.getInfo and fills result.Entries with the album's tracks, each pointing back
        /// at the same Album instance. It also starts a background release-date lookup and fills a
        /// missing PreviewUrl.
        /// </summary>
        public void FindTracksInAlbum(Album album, ConnectorResult result)
        {
            string request = null;
            // A non-empty Mbid is used on its own. Otherwise the album name and the related
            // artist's name are sent, so RelatedArtist must be set in that case.
            if (!string.IsNullOrEmpty(album.Mbid))
            {
                request = GenerateRequest("method=album.getInfo&mbid=" + album.Mbid);
            }
            else 
            {
                request = GenerateRequest("method=album.getInfo&album=" + System.Uri.EscapeDataString(album.AlbumName) + "&artist=" + System.Uri.EscapeDataString(album.RelatedArtist.ArtistName));
            }

            request += "&format=json";

            SharpJSON.JSONArray jsonTracks = null;
            SharpJSON.JSONObject jsonAlbum = null;
            int tries = 0;
            do
            {
                tries++;
                try
                {
                    var wr = WebRequest.Create(request) as HttpWebRequest;
                    wr.Timeout = DefaultRequestTimeout;
                    wr.ReadWriteTimeout = DefaultRequestTimeout;

                    // Get the response.
                    using (WebResponse response = wr.GetResponse())
                    {
                        // Open the stream using a StreamReader for easy access.
                        string responseFromServer = string.Empty;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                        // A response without an album key throws and counts as a failed attempt.
                        jsonAlbum = new JSONObject(responseFromServer).GetJSONObject("album");
                        var jsonTracksContainer = jsonAlbum.GetJSONObject("tracks");

                        // The code accepts either shape under track. If reading it as an array
                        // throws, a single track object is wrapped in a new one-element array.
                        try
                        {
                            jsonTracks = jsonTracksContainer.GetJSONArray("track");
                        }
                        catch (Exception)
                        {
                            var oneTrack = jsonTracksContainer.GetJSONObject("track");
                            if (oneTrack != null)
                            {
                                jsonTracks = new SharpJSON.JSONArray();
                                jsonTracks.Add(oneTrack);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // jsonAlbum is not cleared here, so a response that parsed the album but
                    // failed on its tracks still supplies the image below.
                    jsonTracks = null;
                }
            } while (tries < DefaultTriesCount && jsonTracks == null);

            // Started without waiting, so ReleaseDate can be set on album after Entries is
            // returned. The OnlyOnFaulted continuation reads task.Exception, which marks the
            // failure as observed.
            Task.Factory.StartNew(FillAlbumYearAction, album, TaskCreationOptions.LongRunning)
                       .ContinueWith(task => { foreach (var e in task.Exception.InnerExceptions) ; }, TaskContinuationOptions.OnlyOnFaulted);

            // Only fills a preview the album lacks, taking the last image entry of the album
            // response.
            if (String.IsNullOrEmpty(album.PreviewUrl) && jsonAlbum != null)
            {
                var jsonImage = jsonAlbum.GetJSONArray("image");
                var jsonPreview = jsonImage.GetJSONObject(jsonImage.Length - 1).GetString("#text");
                album.PreviewUrl = jsonPreview;
            }

            List<Track> tracks = new List<Track>();
            if (jsonTracks == null)
            {
                result.Entries = tracks;
                return;
            }
            
            // parse tracks
            for (int i = 0; i < jsonTracks.Length; i++)
            {
                // Each track is parsed in its own try, so one malformed entry is skipped without
                // losing the rest.
                try
                {
                    JSONObject jsonTrack = jsonTracks.GetJSONObject(i);
                    var t = new Track();
                    var jsonTrackTitle = jsonTrack.GetString("name");
                    if (jsonTrackTitle != null)
                    {
                        t.TrackName = PrepareTrackName(jsonTrackTitle);
                    }

                    // Duration is optional. A missing key leaves Duration unset, while a
                    // non-numeric value makes int.Parse throw and drops the whole track.
                    var jsonTrackDuration = string.Empty;
                    try
                    {
                    jsonTrackDuration = jsonTrack.GetString("duration");
                    }
                    catch (Exception)
                    {
                    }
                    if (!string.IsNullOrEmpty(jsonTrackDuration))
                    {
                    t.Duration = int.Parse(jsonTrackDuration);
                    }

                    // Here the artist is a nested object with a name. In track.search results, by
                    // contrast, ProcessTracks reads it as a plain string.
                    var jsonArtist = jsonTrack.GetJSONObject("artist");
                    if (jsonArtist != null && jsonArtist.GetString("name") != null)
                    {
                        t.RelatedArtist = new Artist(jsonArtist.GetString("name"));
                    }

                    t.RelatedAlbum = album;

                    // check if track with the same name not exists
                    if (t != null && !tracks.Exists(x => _levensteinMetric.GetSimilarity(x.TrackName, t.TrackName) > SimilarityTreshold && _levensteinMetric.GetSimilarity(x.RelatedArtist.ArtistName, t.RelatedArtist.ArtistName) > SimilarityTreshold))
                    {
                        // A track is added only when no kept track matches it on both title and
                        // artist above SimilarityTreshold. The same title by two different artists
                        // therefore survives.
                        tracks.Add(t);
                    }
                }
                catch (Exception)
                {
                }
            }

            result.Entries = tracks;
        }

        /// <summary>
        /// Lists the artist's top albums into result.Entries, preferring the Mbid when present.
        /// There is no paging and no total count.
        /// </summary>
        public void FindArtistAlbums(Artist artist, ConnectorResult result)
        {
            string request = null;
            if (!string.IsNullOrEmpty(artist.Mbid))
            {
                request = GenerateRequest("method=artist.gettopalbums&mbid=" + artist.Mbid);
            }
            else
            {
                request = GenerateRequest("method=artist.gettopalbums&artist=" + System.Uri.EscapeDataString(artist.ArtistName));
            }

            request += "&format=json";


            int tries = 0;
            SharpJSON.JSONArray jsonAlbums = null;
            do
            {
                tries++;
                try
                {
                    var wr = WebRequest.Create(request) as HttpWebRequest;
                    wr.Timeout = DefaultRequestTimeout;
                    wr.ReadWriteTimeout = DefaultRequestTimeout;

                    // Get the response.
                    using (WebResponse response = wr.GetResponse())
                    {
                        // Open the stream using a StreamReader for easy access.
                        string responseFromServer = string.Empty;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                        // This response nests the albums under topalbums rather than results.
                        jsonAlbums = new JSONObject(responseFromServer).GetJSONObject("topalbums").GetJSONArray("album");
                    }
                }
                catch (Exception)
                {
                }
            } while (tries < DefaultTriesCount && jsonAlbums == null);


            List<Album> albums = new List<Album>();
            if (jsonAlbums == null)
            {
                result.Entries = albums;
                return;
            }

            // parse albums
            for (int i = 0; i < jsonAlbums.Length; i++)
            {
                JSONObject jsonAlbum = jsonAlbums.GetJSONObject(i);

                try
                {
                    // Here artist is an object with a name, whereas album.search returns it as a
                    // plain string, so this loop does not reuse ParseJsonAlbums.
                    var a = new Album()
                    {
                        AlbumName = jsonAlbum.GetString("name"),
                        RelatedArtist = new Artist() { ArtistName = jsonAlbum.GetJSONObject("artist").GetString("name") },
                        Url = jsonAlbum.GetString("url"),
                        Mbid = jsonAlbum.GetString("mbid")
                    };

                    // The release-date lookup starts for every parsed album, including ones the
                    // duplicate check then discards.
                    Task.Factory.StartNew(FillAlbumYearAction, a, TaskCreationOptions.LongRunning).ContinueWith(
                            task => { foreach (var e in task.Exception.InnerExceptions) ; }, TaskContinuationOptions.OnlyOnFaulted);

                    // check if album with the same name not exists
                    if (!albums.Exists(x => _levensteinMetric.GetSimilarity(x.AlbumName, a.AlbumName) > SimilarityTreshold && _levensteinMetric.GetSimilarity(x.RelatedArtist.ArtistName, a.RelatedArtist.ArtistName) > SimilarityTreshold))
                    {
                        albums.Add(a);
                    }
                }
                catch (Exception)
                {
                }
            }
            result.Entries = albums;
        }

        /// <summary>
        /// Uses the XML format, since no &amp;format=json is appended, and takes every element
        /// named track anywhere in the document. There is no retry, and load or parse errors reach
        /// the caller.
        /// </summary>
        public void FindArtistTracks(Artist artist, ConnectorResult result)
        {
            string request = null;
            if (!string.IsNullOrEmpty(artist.Mbid))
            {
                request = GenerateRequest("method=artist.gettoptracks&mbid=" + artist.Mbid);
            }
            else
            {
                request = GenerateRequest("method=artist.gettoptracks&artist=" + System.Uri.EscapeDataString(artist.ArtistName));
            }

            var xdoc = XElement.Load(WebBrowser.Instance().GetPageStream(request));

            var tracks = new List<Track>();

            foreach (var track in xdoc.Descendants().Where(x => x.Name == "track"))
            {
                Track t = CreateNewTrack(track);
                // The artist passed in replaces whatever CreateNewTrack read, so every track
                // shares the same Artist instance.
                t.RelatedArtist = artist;
                tracks.Add(t);
            }

            result.Entries = tracks;
        }

        /// <summary>
        /// Asks track.getSimilar for up to maxcount similar tracks as XML. It then refetches each
        /// one through InitTrack and reports it via Callback, one at a time on pool threads;
        /// nothing is returned.
        /// </summary>
        public void FindSimularTracks(Track track, int maxcount, Action<Track> Callback)
        {
            TrackFoundCallback = Callback;
            string url = GenerateRequest("method=track.getSimilar&track=" + System.Uri.EscapeDataString(track.TrackName) + "&artist=" + System.Uri.EscapeDataString(track.RelatedArtist.ArtistName) + "&limit=" + maxcount);
            var xdoc = XElement.Load(WebBrowser.Instance().GetPageStream(url));
            // TrackInitFromNameElements reads the first name element as the track and the second,
            // from the nested artist, as the artist name.
            ProcessTracks(xdoc, TrackInitFromNameElements);

        }

        /// <summary>
        /// Overwrites the artist's name, Url and PreviewUrl from artist.getInfo XML, in that order.
        /// First and Last throw when their element is absent, leaving the fields before it already
        /// overwritten.
        /// </summary>
        public void GetArtistAdditionInfo(Artist artist)
        {
            var url = GenerateRequest("method=artist.getInfo&artist=" + System.Uri.EscapeDataString(artist.ArtistName));
            var xdoc = XElement.Load(WebBrowser.Instance().GetPageStream(url));
            artist.ArtistName = xdoc.Descendants("name").First().Value;
            artist.Url = xdoc.Descendants("url").First().Value;
            artist.PreviewUrl = xdoc.Descendants("image").Last().Value;
        }

        /// <summary>
        /// Looks the album up by name and artist only, even when an Mbid is known. It copies every
        /// field from InitAlbum's result onto the caller's instance, so existing references to it
        /// see the new data.
        /// </summary>
        public void GetAlbumAdditionInfo(Album album)
        {
            var url = GenerateRequest("method=album.getInfo&album=" + System.Uri.EscapeDataString(album.AlbumName) + "&artist=" + System.Uri.EscapeDataString(album.RelatedArtist.ArtistName));
            var xdoc = XElement.Load(WebBrowser.Instance().GetPageStream(url));
            var info = InitAlbum(xdoc, null);
            album.AlbumName = info.AlbumName;
            album.RelatedArtist = info.RelatedArtist;
            album.Url = info.Url;
            album.PreviewUrl = info.PreviewUrl;
            album.Id = info.Id;
            album.Mbid = info.Mbid;
            album.ReleaseDate = info.ReleaseDate;
        }

        #endregion


        #region Methods

        #region ProcessTracks

        /// <summary>
        /// Runs as a task body, which is why it takes object. It makes a single album.getInfo
        /// request and sets ReleaseDate only when releasedate parses as a date; otherwise the album
        /// is left unchanged.
        /// </summary>
        private void FillAlbumYearAction(object state)
        {
            Album album = state as Album;
            // Albums missing either name, or named "Unknown album", are skipped, since the request
            // is built from the artist and album names.
            if (string.IsNullOrEmpty(album.RelatedArtist.ArtistName) || string.IsNullOrEmpty(album.AlbumName) || album.AlbumName == "Unknown album")
            {
                return;
            }
            string artist = System.Uri.EscapeDataString(album.RelatedArtist.ArtistName);
            string albumName = System.Uri.EscapeDataString(album.AlbumName);
            string request = GenerateRequest("method=album.getInfo&artist=" + artist + "&album=" + albumName);
            request += "&format=json";

            SharpJSON.JSONObject jsonAlbum;

            // Unlike the search loops there is a single attempt, and any failure just leaves the
            // date unset.
            try
            {
                var wr = WebRequest.Create(request) as HttpWebRequest;
                wr.Timeout = DefaultRequestTimeout;
                wr.ReadWriteTimeout = DefaultRequestTimeout;
                // Get the response.
                using (WebResponse response = wr.GetResponse())
                {
                    // Open the stream using a StreamReader for easy access.
                    string responseFromServer = string.Empty;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseFromServer = reader.ReadToEnd();
                    }
                    jsonAlbum = new JSONObject(responseFromServer).GetJSONObject("album");
                }
            }
            catch (Exception)
            {
                jsonAlbum = null;
            }

            if (jsonAlbum != null)
            {
                var releasedate = jsonAlbum.GetString("releasedate");
                DateTime dt;
                // DateTime.TryParse uses the current culture, so the accepted formats depend on
                // the machine's settings.
                if (releasedate != null && !string.IsNullOrEmpty(releasedate) && DateTime.TryParse(releasedate, out dt))
                {
                    album.ReleaseDate = dt;
                }
            }
        }

        /// <summary>
        /// Builds albums from album.search JSON, where artist is a plain string, and starts a
        /// background release-date lookup for each. Entries that throw are skipped, and
        /// near-duplicates by album and artist name are dropped, keeping the first.
        /// </summary>
        private List<Album> ParseJsonAlbums(JSONArray jsonAlbums)
        {
            var albums = new List<Album>();

            // parse albums
            for (int i = 0; i < jsonAlbums.Length; i++)
            {
                JSONObject jsonAlbum = jsonAlbums.GetJSONObject(i);

                try
                {
                    var a = new Album()
                    {
                        AlbumName = jsonAlbum.GetString("name"),
                        RelatedArtist = new Artist() { ArtistName = jsonAlbum.GetString("artist") },
                        Url = jsonAlbum.GetString("url"),
                        Id = jsonAlbum.GetString("id"),
                        Mbid = jsonAlbum.GetString("mbid")
                    };

                    Task.Factory.StartNew(FillAlbumYearAction, a, TaskCreationOptions.LongRunning).ContinueWith(
                            task => { foreach (var e in task.Exception.InnerExceptions) ; }, TaskContinuationOptions.OnlyOnFaulted);

                    // check if album with the same name not exists
                    if (!albums.Exists(x => _levensteinMetric.GetSimilarity(x.AlbumName, a.AlbumName) > SimilarityTreshold && _levensteinMetric.GetSimilarity(x.RelatedArtist.ArtistName, a.RelatedArtist.ArtistName) > SimilarityTreshold))
                    {
                        albums.Add(a);
                    }
                }
                catch (Exception)
                {
                }
            }
            return albums;
        }

        /// <summary>
        /// Builds a Track from one XML track element in either the XSPF namespace layout or the
        /// plain element layout. For each field it prefers the XSPF element and falls back to the
        /// plain one.
        /// </summary>
        private static Track CreateNewTrack(XElement x)
        {
            Track t = new Track();

            // get id
            if (x.Descendants("id").Any())
            {
                t.Id = x.Descendants("id").First().Value;
            }

            // get track name
            if (x.Elements("{http://xspf.org/ns/0/}title").Any())
            {
                t.TrackName = x.Descendants("{http://xspf.org/ns/0/}title").First().Value;
            }
            else
            {
                t.TrackName = x.Descendants("name").First().Value;
            }

            // get url
            if (x.Descendants("{http://xspf.org/ns/0/}info").Any())
            {
                t.Url = (x.Descendants("{http://xspf.org/ns/0/}info").First().Value);
            }
            else
            {
                t.Url = x.Descendants("url").First().Value;
            }


            // get duration
            string duration = null;
            if (x.Elements("{http://xspf.org/ns/0/}duration").Any())
            {
                duration = x.Descendants("{http://xspf.org/ns/0/}duration").First().Value;
            }
            else
            {
                duration = x.Descendants("duration").First().Value;
            }

            int dur = 0;
            // A duration that is not an integer leaves Duration at its default.
            if (int.TryParse(duration, out dur))
            {
                t.Duration = dur;
            }

            // get artist name
            t.RelatedArtist = new Artist();
            if (x.Descendants("{http://xspf.org/ns/0/}creator").Any())
            {
                t.RelatedArtist.ArtistName = x.Descendants("{http://xspf.org/ns/0/}creator").First().Value;
            }
            else
            {
                // Takes the name inside the first artist element. First throws when no artist has
                // a name child, so the track is not built in that case.
                var artist = x.Descendants("artist").ToList().Descendants("name").ToList().First();
                if (artist != null)
                {
                    t.RelatedArtist.ArtistName = artist.Value;
                }
            }

            // get album name
            t.RelatedAlbum = new Album();
            // The album name is optional and comes from a title inside an album element.
            // RelatedAlbum is created even when no title is found.
            var albums = x.Descendants("album").ToList();
            if (albums.Any())
            {
                var titles = albums.Descendants("title").ToList();
                if (titles.Any())
                {
                    var title = titles.First();
                    if (title != null)
                    {
                        t.RelatedAlbum.AlbumName = title.Value;
                    }
                }
            }


            // get image url
            t.PreviewUrl = GetImageUrl(x);
            // An empty plain image value becomes null, and then the XSPF image child, if present,
            // replaces it.
            if (string.IsNullOrEmpty(t.PreviewUrl))
            {
                t.PreviewUrl = null;
                if (x.Elements("{http://xspf.org/ns/0/}image").Any())
                {
                    t.PreviewUrl = x.Elements("{http://xspf.org/ns/0/}image").First().Value;
                }
            }
            return t;
        }

        /// <summary>
        /// Returns the value of the last image descendant, or null when there are none. With
        /// several images listed, this picks the one listed last.
        /// </summary>
        private static string GetImageUrl(XElement trackElement)
        {
            string image = null;
            if (trackElement.Descendants("image").Count() != 0)
            {
                var lastImageElem = trackElement.Descendants("image").ToList().Last();
                if (lastImageElem != null)
                {
                    image = lastImageElem.Value;
                }
            }
            return image;
        }
        #endregion

        /// <summary>
        /// Requests track.getinfo as XML for the given names and builds the Track from the first
        /// track element of the response. A response without one throws from First.
        /// </summary>
        private static Track InitTrack(XElement trackElement, string TrackName, string ArtistName)
        {
            string url = GenerateRequest("method=track.getinfo&track=" + System.Uri.EscapeDataString(TrackName) + "&artist=" + System.Uri.EscapeDataString(ArtistName));
            return (XElement.Load(WebBrowser.Instance().GetPageStream(url)).Descendants("track").Select(CreateNewTrack).First());
        }

        /// <summary>
        /// Joins the base URL, the query and the API key parameter from LastFmApiKeyStorage. The
        /// query is used as given, so callers escape user text themselves.
        /// </summary>
        private static string GenerateRequest(string query)
        {
            return BaseUrl + query + "&api_key=" + LastFmApiKeyStorage.GetKey();
        }

        /// <summary>
        /// Lets ProcessTracks read track and artist names from differently shaped XML, returning
        /// both names through the ref parameters.
        /// </summary>
        private delegate void TrackInitDelegate(XElement x, ref string ArtistName, ref string TrackName);

        /// <summary>
        /// For layouts where artist is a text element. It takes the artist's whole text value and
        /// the first name element.
        /// </summary>
        private void TrackInitFromArtistElement(XElement x, ref string ArtistName, ref string TrackName)
        {
            ArtistName = x.Descendants("artist").First().Value;
            TrackName = x.Descendants("name").First().Value;
        }

        /// <summary>
        /// For layouts where the track's own name comes first and the artist's name second, as a
        /// nested artist/name element. ElementAt throws if there are fewer than two name elements.
        /// </summary>
        private void TrackInitFromNameElements(XElement x, ref string ArtistName, ref string TrackName)
        {
            ArtistName = x.Descendants("name").ElementAt(1).Value;
            TrackName = x.Descendants("name").ElementAt(0).Value;
        }

        /// <summary>
        /// Each track element starts one task, and WaitThreads blocks until it ends before the next
        /// starts. Lookups therefore run one after another, and the callback order follows the
        /// document.
        /// </summary>
        private void ProcessTracks(XElement Doc, TrackInitDelegate TrackInitDelegate)
        {
            foreach (var track in Doc.Descendants("track"))
            {
                string ArtistName = null;
                string TrackName = null;

                TrackInitDelegate(track, ref ArtistName, ref TrackName);

                WaitThreads(new List<Task>{
                    Task.Factory.StartNew(() =>
                            {
                                Track t = null;
                                try
                                {
                                    // Failures of the per-track lookup, including network and XML
                                    // errors, are swallowed and the track is skipped.
                                    t = InitTrack(track, TrackName, ArtistName);
                                }
                                catch
                                {
                                    t = null;
                                }
                                if (t != null && TrackFoundCallback != null) TrackFoundCallback(t);
                            })
                    }
                );

            }
        }

        /// <summary>
        /// Completes each track.search entry through FillTrackAction and passes the result to
        /// TrackFoundCallback. Each entry gets its own task, which is waited on before the next one
        /// starts.
        /// </summary>
        private void ProcessTracks(SharpJSON.JSONArray jsonTracks)
        {
            if (jsonTracks == null)
            {
                return;
            }

            // parse tracks
            for (int i = 0; i < jsonTracks.Length; i++)
            {
                var threads = new List<Task>();
                try
                {
                    threads.Add(Task.Factory.StartNew(() =>
                    {
                        // The lambda reads the loop variable i when it runs. WaitThreads below
                        // finishes the task before i is incremented, which keeps each task on its
                        // own index.
                        JSONObject jsonTrack = jsonTracks.GetJSONObject(i);
                        var t = new Track();
                        var jsonTrackTitle = jsonTrack.GetString("name");
                        if (jsonTrackTitle != null)
                        {
                            t.TrackName = PrepareTrackName(jsonTrackTitle);
                        }

                        // In track.search results artist is a plain string, so a new Artist is
                        // built from it.
                        var jsonArtist = jsonTrack.GetString("artist");
                        if (jsonArtist != null)
                        {
                            t.RelatedArtist = new Artist(jsonArtist);
                        }

                        try
                        {
                            // Any exception, such as a missing artist or a network error, turns
                            // the track into null so it is not reported.
                            t = FillTrackAction(t);
                        }
                        catch
                        {
                            t = null;
                        }

                        if (t != null && TrackFoundCallback != null)
                        {
                            TrackFoundCallback(t);
                        }
                    }));
                }
                catch (Exception)
                {
                }
                // Errors inside the task are not rethrown, since WaitThreads only checks
                // IsCompleted.
                WaitThreads(threads);
            }
        }

        /// <summary>
        /// Strips a parenthesised part containing explicit, album or clean, case-insensitive, then
        /// trims, so "Song (Album Version)" becomes "Song". The greedy match runs from the first
        /// "(" to the last ")", so "A (Live) B (Clean)" becomes "A".
        /// </summary>
        private string PrepareTrackName(string trackName)
        {
            try
            {
                trackName = _versionRegex.Replace(trackName, string.Empty);
                trackName = trackName.Trim();
            }
            catch (Exception)
            {
            }
            return trackName;
        }

        /// <summary>
        /// Completes a track from a track.getInfo JSON lookup by title and artist, retrying up to
        /// DefaultTriesCount times. It returns null when every attempt fails, and otherwise the
        /// same Track instance, updated.
        /// </summary>
        private Track FillTrackAction(Track track)
        {
            if (track == null)
            {
                // A null track throws here, and ProcessTracks catches that and skips the entry.
                throw new ArgumentException("invalid type, Models.Track required", "state");
            }
            string request = GenerateRequest("method=track.getInfo&track=" + System.Uri.EscapeDataString(track.TrackName) + "&artist=" + System.Uri.EscapeDataString(track.RelatedArtist.ArtistName));
            request += "&format=json";
            SharpJSON.JSONObject jsonTrack;
            int tries = 0;
            do
            {
                tries++;
                try
                {
                    var wr = WebRequest.Create(request) as HttpWebRequest;
                    wr.Timeout = DefaultRequestTimeout;
                    wr.ReadWriteTimeout = DefaultRequestTimeout;
                    // Get the response.
                    using (WebResponse response = wr.GetResponse())
                    {
                        // Open the stream using a StreamReader for easy access.
                        string responseFromServer = string.Empty;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }
                        jsonTrack = new JSONObject(responseFromServer).GetJSONObject("track");
                    }
                }
                catch (Exception)
                {
                    jsonTrack = null;
                }
            } while (tries < DefaultTriesCount && jsonTrack == null);

            if (jsonTrack == null)
            {
                return null;
            }

            // get album info
            JSONObject jsonAlbum;
            try
            {
                jsonAlbum = jsonTrack.GetJSONObject("album");
            }
            catch (Exception)
            {
                jsonAlbum = null;
            }
            if (jsonAlbum != null)
            {
                // If track.RelatedAlbum is null, this line throws and ProcessTracks drops the
                // track.
                var albumTitle = jsonAlbum.GetString("title");
                if (albumTitle != null)
                {
                    track.RelatedAlbum.AlbumName = albumTitle;
                }

                var albumArtist = jsonAlbum.GetString("artist");
                // The album's artist is used only when the track has no artist name yet, so an
                // existing name is never replaced.
                if (albumArtist != null && track.RelatedArtist.ArtistName == null)
                {
                    track.RelatedArtist.ArtistName = albumArtist;
                }
            }

            // get duration
            var jsonTrackDuration = string.Empty;
            try
            {
                jsonTrackDuration = jsonTrack.GetString("duration");
            }
            catch (Exception)
            {
            }
            if (!string.IsNullOrEmpty(jsonTrackDuration))
            {
                // A non-numeric duration makes int.Parse throw, which the caller turns into a
                // skipped track.
                track.Duration = int.Parse(jsonTrackDuration);
            }

            return track;
        }

        /// <summary>
        /// Blocks by polling IsCompleted in a tight loop until every task has finished. An empty
        /// list returns at once, and faulted or cancelled tasks count as completed, so their
        /// exceptions are not surfaced.
        /// </summary>
        private static void WaitThreads(List<Task> Tasks)
        {
            bool allCompleted = true;
            //check if all results are set
            do
            {
                allCompleted = true;
                foreach (Task t in Tasks)
                {
                    allCompleted &= t.IsCompleted;
                }

            } while (!allCompleted);
        }

        /// <summary>
        /// Builds an Album from album XML. ar, when given, holds only until the artist handling
        /// below, which replaces RelatedArtist whenever the element contains any artist descendant.
        /// </summary>
        private static Album InitAlbum(XElement x, Artist ar)
        {
            // Name, url, image and mbid are required, since First or Last throws when any is
            // missing, while id falls back to an empty string.
            var a = new Album()
            {
                AlbumName = x.Descendants("name").First().Value,
                RelatedArtist = ar != null ? ar : new Artist() { ArtistName = x.Descendants("artist").First().Value },
                Url = x.Descendants("url").First().Value,
                PreviewUrl = x.Descendants("image").Last().Value,
                Id = x.Descendants("id").Count() == 0 ? String.Empty : x.Descendants("id").First().Value,
                Mbid = x.Descendants("mbid").First().Value
            };

            // DefaultIfEmpty yields one null item when there is no releasedate, so dates.First()
            // is null instead of throwing.
            var dates = x.Descendants().Where(z => z.Name == "releasedate").DefaultIfEmpty().ToList();
            DateTime releaseDate;
            if (dates.First() != null && DateTime.TryParse(dates.First().Value, out releaseDate))
            {
                a.ReleaseDate = releaseDate;
            }
            var artist = x.Descendants("artist").ToList();
            if (artist.Count() != 0)
            {
                Artist newArtist = new Artist();
                // A nested artist with child elements supplies name, mbid and url from its first
                // matches, while a text-only artist supplies just its name.
                if (artist.Descendants().Count() != 0)
                {
                    newArtist.ArtistName = artist.Descendants("name").First().Value;
                    newArtist.Mbid = artist.Descendants("mbid").First().Value;
                    newArtist.Url = artist.Descendants("url").First().Value;
                }
                else
                {
                    newArtist.ArtistName = artist.First().Value;
                }
                a.RelatedArtist = newArtist;
            }
            return a;
        }

        #endregion
        #endregion
    }
}
