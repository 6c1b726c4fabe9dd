// Part of the stand-in web server: the Last.fm API (http://ws.audioscrobbler.com/2.0/).
// Each answer is built as Last.fm's XML, and turned into Last.fm's JSON when format=json.
namespace MusicServices
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Text.Json;
    using System.Xml.Linq;

    /// <summary>
    /// Answers Last.fm API requests from the catalogue.
    /// </summary>
    public class LastFmService
    {
        /// <summary>
        /// Namespace of the search totals.
        /// </summary>
        private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";

        /// <summary>
        /// Elements whose children are always a JSON array, with the children's name.
        /// </summary>
        private static readonly Dictionary<string, string> Lists = new Dictionary<string, string>
        {
            { "trackmatches", "track" }, { "albummatches", "album" }, { "artistmatches", "artist" },
            { "topalbums", "album" }, { "toptracks", "track" }, { "similartracks", "track" }
        };

        /// <summary>
        /// The catalogue.
        /// </summary>
        private readonly Catalogue _catalogue;

        /// <summary>
        /// Initializes a new instance of the <see cref="LastFmService"/> class.
        /// </summary>
        /// <param name="catalogue">
        /// Catalogue.
        /// </param>
        public LastFmService(Catalogue catalogue)
        {
            _catalogue = catalogue;
        }

        /// <summary>
        /// Answer a request.
        /// </summary>
        /// <param name="query">
        /// Request parameters.
        /// </param>
        /// <returns>
        /// Status, content type and body.
        /// </returns>
        public (int Status, string Type, string Body) Answer(NameValueCollection query)
        {
            bool json = query["format"] == "json";
            // Any non-empty key is accepted here, while Last.fm rejects keys it did not issue with
            // this error.
            if (string.IsNullOrEmpty(query["api_key"]))
            {
                return Error(json, 403, 10, "Invalid API key - You must be granted a valid key by last.fm");
            }
            string method = (query["method"] ?? string.Empty).ToLowerInvariant();
            XElement content;
            switch (method)
            {
                case "track.search":
                    content = Search("track", _catalogue.Tracks.Where(t => Catalogue.Contains(t.Name, query["track"])).Select(SearchTrack), query);
                    break;
                case "album.search":
                    content = Search("album", _catalogue.Albums.Where(a => Catalogue.Contains(a.Name, query["album"])).Select(SearchAlbum), query);
                    break;
                case "artist.search":
                    content = Search("artist", _catalogue.Artists.Where(a => Catalogue.Contains(a.Name, query["artist"])).Select(SearchArtist), query);
                    break;
                case "album.getinfo":
                    content = IfFound(FindAlbum(query), AlbumInfo);
                    break;
                case "artist.getinfo":
                    content = IfFound(FindArtist(query), a => new XElement("artist", new XElement("name", a.Name), new XElement("mbid", a.Mbid), new XElement("url", Url(a.Name)), Images(a.Id)));
                    break;
                case "artist.gettopalbums":
                    content = IfFound(FindArtist(query), a => new XElement("topalbums", new XAttribute("artist", a.Name), a.Albums.Select(TopAlbum)));
                    break;
                case "artist.gettoptracks":
                    content = IfFound(FindArtist(query), a => new XElement("toptracks", new XAttribute("artist", a.Name), a.Albums.SelectMany(al => al.Tracks).Select(FullTrack)));
                    break;
                case "track.getinfo":
                    content = IfFound(FindTrack(query), FullTrack);
                    break;
                case "track.getsimilar":
                    // Similar tracks here are every other track of the same genre, in catalogue
                    // order and with no match score. Last.fm instead ranks them by listening data.
                    content = IfFound(FindTrack(query), t => new XElement("similartracks", t.Similar(_catalogue).Take(Number(query["limit"], 100)).Select(FullTrack)));
                    break;
                default:
                    return Error(json, 400, 3, "Invalid Method - No method with that name in this package");
            }
            if (content == null)
            {
                return Error(json, 400, 6, "The " + method.Split('.')[0] + " you supplied could not be found");
            }
            if (json)
            {
                return (200, "application/json", JsonSerializer.Serialize(new Dictionary<string, object> { { content.Name.LocalName, ToJson(content) } }));
            }
            return (200, "text/xml", Xml("ok", content));
        }

        /// <summary>
        /// Build an answer from an entry of the catalogue.
        /// </summary>
        private static XElement IfFound<T>(T entry, Func<T, XElement> build) where T : class
        {
            return entry == null ? null : build(entry);
        }

        /// <summary>
        /// Find the artist asked for by mbid or by name.
        /// </summary>
        private CatalogueArtist FindArtist(NameValueCollection query)
        {
            return _catalogue.Artists.FirstOrDefault(a => query["mbid"] != null ? a.Mbid == query["mbid"] : Catalogue.Same(a.Name, query["artist"]));
        }

        /// <summary>
        /// Find the album asked for by mbid or by album and artist.
        /// </summary>
        private CatalogueAlbum FindAlbum(NameValueCollection query)
        {
            return _catalogue.Albums.FirstOrDefault(a => query["mbid"] != null ? a.Mbid == query["mbid"] : Catalogue.Same(a.Name, query["album"]) && Catalogue.Same(a.Artist.Name, query["artist"]));
        }

        /// <summary>
        /// Find the track asked for by track and artist.
        /// </summary>
        private CatalogueTrack FindTrack(NameValueCollection query)
        {
            return _catalogue.Tracks.FirstOrDefault(t => Catalogue.Same(t.Name, query["track"]) && Catalogue.Same(t.Artist.Name, query["artist"]));
        }

        /// <summary>
        /// One page of search matches with the count of all.
        /// </summary>
        private static XElement Search(string kind, IEnumerable<XElement> matches, NameValueCollection query)
        {
            int page = Number(query["page"], 1);
            int limit = Number(query["limit"], 30);
            List<XElement> all = matches.ToList();
            return new XElement(
                "results",
                new XAttribute(XNamespace.Xmlns + "opensearch", OpenSearch),
                new XElement(OpenSearch + "totalResults", all.Count),
                new XElement(OpenSearch + "startIndex", (page - 1) * limit),
                new XElement(OpenSearch + "itemsPerPage", limit),
                new XElement(kind + "matches", all.Skip((page - 1) * limit).Take(limit)));
        }

        /// <summary>
        /// A track in search matches.
        /// </summary>
        private static XElement SearchTrack(CatalogueTrack t)
        {
            return new XElement("track", new XElement("name", t.Name), new XElement("artist", t.Artist.Name), new XElement("url", TrackUrl(t)), Images(t.Album.Id));
        }

        /// <summary>
        /// An album in search matches.
        /// </summary>
        private static XElement SearchAlbum(CatalogueAlbum a)
        {
            return new XElement("album", new XElement("name", a.Name), new XElement("artist", a.Artist.Name), new XElement("id", a.Id), new XElement("url", Url(a.Artist.Name, a.Name)), Images(a.Id), new XElement("mbid", a.Mbid));
        }

        /// <summary>
        /// An artist in search matches.
        /// </summary>
        private static XElement SearchArtist(CatalogueArtist a)
        {
            return new XElement("artist", new XElement("name", a.Name), new XElement("mbid", a.Mbid), new XElement("url", Url(a.Name)), Images(a.Id));
        }

        /// <summary>
        /// An album among an artist's top albums.
        /// </summary>
        private static XElement TopAlbum(CatalogueAlbum a)
        {
            return new XElement("album", new XElement("name", a.Name), new XElement("mbid", a.Mbid), new XElement("url", Url(a.Artist.Name, a.Name)), ArtistOf(a.Artist), Images(a.Id));
        }

        /// <summary>
        /// An album with its release date and tracks.
        /// </summary>
        private static XElement AlbumInfo(CatalogueAlbum a)
        {
            return new XElement(
                "album",
                new XElement("name", a.Name),
                new XElement("artist", a.Artist.Name),
                new XElement("id", a.Id),
                new XElement("mbid", a.Mbid),
                new XElement("url", Url(a.Artist.Name, a.Name)),
                new XElement("releasedate", "    " + (a.Released == default(DateTime) ? string.Empty : a.Released.ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture))),
                Images(a.Id),
                new XElement("tracks", a.Tracks.Select(t => new XElement("track", new XElement("name", t.Name), new XElement("duration", t.Duration), new XElement("url", TrackUrl(t)), ArtistOf(t.Artist)))));
        }

        /// <summary>
        /// A track with its artist and album.
        /// </summary>
        private static XElement FullTrack(CatalogueTrack t)
        {
            return new XElement(
                "track",
                new XElement("id", t.Id),
                new XElement("name", t.Name),
                new XElement("url", TrackUrl(t)),
                new XElement("duration", t.Duration),
                ArtistOf(t.Artist),
                new XElement("album", new XElement("artist", t.Artist.Name), new XElement("title", t.Album.Name), new XElement("mbid", t.Album.Mbid), new XElement("url", Url(t.Artist.Name, t.Album.Name)), Images(t.Album.Id)));
        }

        /// <summary>
        /// An artist inside another entry.
        /// </summary>
        private static XElement ArtistOf(CatalogueArtist a)
        {
            return new XElement("artist", new XElement("name", a.Name), new XElement("mbid", a.Mbid), new XElement("url", Url(a.Name)));
        }

        /// <summary>
        /// Image urls, smallest first.
        /// </summary>
        private static IEnumerable<XElement> Images(long id)
        {
            return new[] { "small", "medium", "large", "extralarge" }.Select(size => new XElement("image", new XAttribute("size", size), "https://lastfm.freetls.fastly.net/i/u/" + size + "/" + id + ".png"));
        }

        /// <summary>
        /// Page url of an artist, album or track.
        /// </summary>
        private static string Url(params string[] names)
        {
            return "https://www.last.fm/music/" + string.Join("/", names.Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Page url of a track.
        /// </summary>
        private static string TrackUrl(CatalogueTrack t)
        {
            return Url(t.Artist.Name, "_", t.Name);
        }

        /// <summary>
        /// A number parameter.
        /// </summary>
        private static int Number(string value, int missing)
        {
            int number;
            return int.TryParse(value, out number) && number > 0 ? number : missing;
        }

        /// <summary>
        /// An XML answer.
        /// </summary>
        private static string Xml(string status, XElement content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + new XElement("lfm", new XAttribute("status", status), content);
        }

        /// <summary>
        /// An error answer.
        /// </summary>
        private static (int Status, string Type, string Body) Error(bool json, int status, int code, string message)
        {
            if (json)
            {
                return (status, "application/json", JsonSerializer.Serialize(new { error = code, message }));
            }
            return (status, "text/xml", Xml("failed", new XElement("error", new XAttribute("code", code), message)));
        }

        /// <summary>
        /// Last.fm's JSON for an element: text, an object, or for repeated elements and images an array.
        /// </summary>
        private static object ToJson(XElement element)
        {
            string item;
            if (Lists.TryGetValue(element.Name.LocalName, out item))
            {
                return new Dictionary<string, object> { { item, element.Elements().Select(ToJson).ToList() } };
            }
            if (!element.HasElements && !element.HasAttributes)
            {
                return element.Value;
            }
            // Every attribute becomes a plain key. Last.fm's JSON does the same for an image's
            // size, but puts others, such as the artist of topalbums, under '@attr'.
            Dictionary<string, object> result = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
            if (!element.HasElements)
            {
                result["#text"] = element.Value;
            }
            foreach (IGrouping<string, XElement> group in element.Elements().GroupBy(e => (e.Name.Namespace == OpenSearch ? "opensearch:" : string.Empty) + e.Name.LocalName))
            {
                result[group.Key] = group.Key == "image" || group.Count() > 1 ? group.Select(ToJson).ToList() : ToJson(group.First());
            }
            return result;
        }
    }
}
