// Part of the stand-in web server: the iTunes Search API (http://itunes.apple.com/search and /lookup)
// and the track pages with their "Listeners Also Bought" part.
namespace MusicServices
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Net;
    using System.Text.Json;

    /// <summary>
    /// Answers iTunes requests from the catalogue.
    /// </summary>
    public class ITunesService
    {
        /// <summary>
        /// Site of the pages.
        /// </summary>
        private const string Site = "http://itunes.apple.com/";

        /// <summary>
        /// The catalogue.
        /// </summary>
        private readonly Catalogue _catalogue;

        /// <summary>
        /// Initializes a new instance of the <see cref="ITunesService"/> class.
        /// </summary>
        /// <param name="catalogue">
        /// Catalogue.
        /// </param>
        public ITunesService(Catalogue catalogue)
        {
            _catalogue = catalogue;
        }

        /// <summary>
        /// Answer a request.
        /// </summary>
        /// <param name="path">
        /// Path of the url.
        /// </param>
        /// <param name="query">
        /// Request parameters.
        /// </param>
        /// <returns>
        /// Status, content type and body.
        /// </returns>
        public (int Status, string Type, string Body) Answer(string path, NameValueCollection query)
        {
            string entity = query["entity"];
            object entry = null;
            long id;
            if (path == "/search")
            {
                string term = query["term"];
                IEnumerable<Dictionary<string, object>> found;
                if (entity == "album")
                {
                    found = _catalogue.Albums.Where(a => Catalogue.Contains(a.Name, term) || Catalogue.Contains(a.Artist.Name, term)).Select(AlbumResult);
                }
                else if (entity == "musicArtist")
                {
                    found = _catalogue.Artists.Where(a => Catalogue.Contains(a.Name, term)).Select(ArtistResult);
                }
                else
                {
                    found = _catalogue.Tracks.Where(t => Catalogue.Contains(t.Name, term) || Catalogue.Contains(t.Album.Name, term) || Catalogue.Contains(t.Artist.Name, term)).Select(TrackResult);
                }
                int limit;
                // A parsed limit is used as given, with no cap, unlike the iTunes Search API,
                // which documents a range of 1 to 200; a missing or unreadable limit gives 50 in
                // both.
                return Results(found.Take(int.TryParse(query["limit"], out limit) ? limit : 50));
            }
            if (path == "/lookup")
            {
                // Only one id is read here, so a comma-separated list of ids fails to parse,
                // leaves id at 0 and gives an empty answer, unlike the iTunes lookup, which
                // accepts several ids at once.
                long.TryParse(query["id"], out id);
                _catalogue.ById.TryGetValue(id, out entry);
                CatalogueArtist artist = entry as CatalogueArtist;
                CatalogueAlbum album = entry as CatalogueAlbum;
                CatalogueTrack track = entry as CatalogueTrack;
                List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
                if (artist != null)
                {
                    results.Add(ArtistResult(artist));
                    if (entity == "album")
                    {
                        results.AddRange(artist.Albums.Select(AlbumResult));
                    }
                    if (entity == "song")
                    {
                        results.AddRange(artist.Albums.SelectMany(a => a.Tracks).Select(TrackResult));
                    }
                }
                if (album != null)
                {
                    results.Add(AlbumResult(album));
                    if (entity == "song")
                    {
                        results.AddRange(album.Tracks.Select(TrackResult));
                    }
                }
                if (track != null)
                {
                    results.Add(TrackResult(track));
                }
                return Results(results);
            }
            if (path.StartsWith("/track/id") && long.TryParse(path.Substring("/track/id".Length), out id) && _catalogue.ById.TryGetValue(id, out entry) && entry is CatalogueTrack)
            {
                CatalogueTrack track = (CatalogueTrack)entry;
                string similar = string.Concat(track.Similar(_catalogue).Select(s => "<div class=\"lockup-info\"><span class=\"name\"><a href=\"" + TrackUrl(s) + "\">" + WebUtility.HtmlEncode(s.Name) + "</a></span> " + WebUtility.HtmlEncode(s.Artist.Name) + "</div>\n"));
                return (200, "text/html", "<html><head><title>" + WebUtility.HtmlEncode(track.Name) + "</title></head><body>\n<h1>" + WebUtility.HtmlEncode(track.Name) + "</h1>\n" + (similar.Length == 0 ? string.Empty : "<h2>Listeners Also Bought</h2>\n" + similar) + "</body></html>");
            }
            return (404, "text/plain", "not found: " + path);
        }

        /// <summary>
        /// The JSON answer: the count first, then the results.
        /// </summary>
        private static (int Status, string Type, string Body) Results(IEnumerable<Dictionary<string, object>> results)
        {
            List<Dictionary<string, object>> list = results.ToList();
            return (200, "application/json", JsonSerializer.Serialize(new { resultCount = list.Count, results = list }));
        }

        /// <summary>
        /// A track's page, which the pages of similar tracks link to.
        /// </summary>
        private static string TrackUrl(CatalogueTrack t)
        {
            return Site + "track/id" + t.Id;
        }

        /// <summary>
        /// An artist result.
        /// </summary>
        private static Dictionary<string, object> ArtistResult(CatalogueArtist a)
        {
            return new Dictionary<string, object>
            {
                { "wrapperType", "artist" }, { "artistName", a.Name }, { "artistLinkUrl", Site + "artist/id" + a.Id }, { "artistId", a.Id }
            };
        }

        /// <summary>
        /// An album result.
        /// </summary>
        private static Dictionary<string, object> AlbumResult(CatalogueAlbum a)
        {
            return new Dictionary<string, object>
            {
                { "wrapperType", "collection" }, { "artistId", a.Artist.Id }, { "collectionId", a.Id }, { "artistName", a.Artist.Name }, { "collectionName", a.Name },
                { "collectionViewUrl", Site + "album/id" + a.Id }, { "artworkUrl100", Site + "artwork/" + a.Id + "/100x100bb.jpg" }
            };
        }

        /// <summary>
        /// A song result.
        /// </summary>
        private static Dictionary<string, object> TrackResult(CatalogueTrack t)
        {
            Dictionary<string, object> result = AlbumResult(t.Album);
            result["wrapperType"] = "track";
            result["kind"] = "song";
            result["trackId"] = t.Id;
            result["trackName"] = t.Name;
            result["trackViewUrl"] = TrackUrl(t);
            result["trackTimeMillis"] = t.Duration * 1000;
            return result;
        }
    }
}
