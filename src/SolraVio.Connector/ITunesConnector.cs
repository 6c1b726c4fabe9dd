/*
 * Queries the iTunes Search and Lookup web services for tracks, albums and artists and turns their
 * JSON replies into Track, Album and Artist objects. Initialize stores the search settings, which
 * every keyword search reads. Each keyword search asks for a growing result window and queues only
 * the entries past the previous window. It then hands out at most Limit of them per call, so
 * repeated calls page through results. Lookups fetch an artist's albums or an album's songs by id,
 * and similar-track discovery scrapes a track's store web page for related ids before looking each
 * one up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using SolraVio.Interface;
using SolraVio.Misc;
using SharpJSON;

namespace SolraVio.Connector
{
    public class ITunesConnector: IConnector
    {
        /// <summary>
        /// Set by Initialize; FindAlbums, FindArtists and FindTracks dereference it, so Initialize
        /// must run before them.
        /// </summary>
        SearchInfo SearchInfo;
        string BaseUrl = "http://itunes.apple.com/search?";
        string BaseUrlLookup = "http://itunes.apple.com/lookup?";
        /// <summary>
        /// Hold parsed entries not yet handed out; entries beyond Limit from one call stay queued
        /// and come out first on the next call.
        /// </summary>
        Queue<Track> Tracks = new Queue<Track>();
        Queue<Album> Albums = new Queue<Album>();
        Queue<Artist> Artists = new Queue<Artist>();
        /// <summary>
        /// One-based page counters, one per kind, advanced by each search call; Initialize does not
        /// reset them.
        /// </summary>
        int PageTrack = 1;
        int PageAlbum = 1;
        int PageArtist = 1;

        public CancellationToken Token { get; set;}

        #region For search
        /// <summary>
        /// Only stores the settings; no request is made until a Find method runs.
        /// </summary>
        public void Initialize(SearchInfo info)
        {
            this.SearchInfo = info;
        }

        public void FindAlbums(ConnectorResult result)
        {
            // Requests Limit times the current page in one window, then advances the page; with
            // Limit 10, the third call asks for limit=30.
            string url = this.BaseUrl + "term=" + System.Net.WebUtility.UrlEncode(SearchInfo.Keyword) + "&media=music&entity=album&limit=" + SearchInfo.Limit * (PageAlbum++);
            url = NetOperation.ReplaceSpacePlus(url);
            var response = WebBrowser.Instance().GetPage(url);

            var jsonObject = new JSONObject(response);
            var results = jsonObject.Get("results") as JSONArray;

            //omit albums which have already appeared
            for (int i = (PageAlbum - 2) * SearchInfo.Limit; i < results.Length; i++)
            {
                // PageAlbum was already advanced, so the loop started at (page-1)*Limit: on the
                // third call with Limit 10 it reads indices 20 onward, skipping the 20 seen
                // before.
                Album album = InitAlbum(results.Get(i) as JSONObject);
                if (album != null)
                {
                    Albums.Enqueue(album);
                }
            }

            var entries = new List<Album>();
            // Hands out at most Limit queued albums, or fewer if the service returned fewer new
            // ones.
            for (int i = 0; i < SearchInfo.Limit && Albums.Count > 0; i++)
            {
                entries.Add(Albums.Dequeue());
            }

            result.Entries = entries;
        }

        public void FindArtistAlbums(Artist artist, ConnectorResult result)
        {
            var albums = new List<Album>();
            var lookup_url = this.BaseUrlLookup + "id=" + artist.Id + "&entity=album";
            var response = WebBrowser.Instance().GetPage(NetOperation.ReplaceSpacePlus(lookup_url));
            var jsonObject = new JSONObject(response);
            var results = jsonObject.Get("results") as JSONArray;

            //we need to omit the first result which is name of artist
            for (int i = 0; i < results.Length; i++)
            {
                var item = results.Get(i) as JSONObject;
                // Only entries carrying collectionName become albums; any other record in the
                // lookup reply is skipped.
                if (item.ContainsKey("collectionName"))
                {
                    albums.Add(InitAlbum(item));
                }
            }
            result.Entries = albums;
        }

        public void FindArtists(ConnectorResult result)
        {
            // Same growing-window paging as FindAlbums, driven by PageArtist.
            string url = this.BaseUrl + "term=" + System.Net.WebUtility.UrlEncode(SearchInfo.Keyword) + "&media=music&entity=musicArtist&limit=" + SearchInfo.Limit * (PageArtist++);
            url = NetOperation.ReplaceSpacePlus(url);
            var response = WebBrowser.Instance().GetPage(url);

            var jsonObject = new JSONObject(response);
            var results = jsonObject.Get("results") as JSONArray;

            for (int i = (PageArtist - 2) * SearchInfo.Limit; i < results.Length; i++)
            {
                var item = results.Get(i) as JSONObject;
                Artist artist = new Artist();
                // ToString turns the id into text whatever its JSON type, while name and link are
                // cast with as, which gives null for a non-string value.
                artist.Id = item.Get("artistId").ToString();
                artist.ArtistName = item.Get("artistName") as String;
                artist.Url = item.Get("artistLinkUrl") as String;
                Artists.Enqueue(artist);
            }

            var entries = new List<Artist>();
            for (int i = 0; i < SearchInfo.Limit && Artists.Count > 0; i++)
            {
                entries.Add(Artists.Dequeue());
            }

            result.Entries = entries;
        }

        public void FindArtistTracks(Artist artist, ConnectorResult result)
        {
        }
        #endregion

        public void FindTracks(Action<Track> Callback, Action<int> TotalEntryCountCallback)
        {
            string url;
            string response;
            //the first search: just request total entry counts
            if (PageTrack == 1)
            {
                // On the first call only, a separate request with limit=200 is made just to read
                // resultCount for TotalEntryCountCallback, before the paged request below.
                url = BaseUrl + "term=" + System.Net.WebUtility.UrlEncode(SearchInfo.Keyword) + "&media=music&entity=song&limit=200";
                response = WebBrowser.Instance().GetPage(NetOperation.ReplaceSpacePlus(url));
                this.ProcessTotalEntryCount(response, TotalEntryCountCallback);
            }
            // On the first call PageTrack is still 1 here, so this request asks for Limit songs
            // and then advances the counter.
            url = this.BaseUrl + "term=" + System.Net.WebUtility.UrlEncode(SearchInfo.Keyword) + "&media=music&entity=song&limit=" + SearchInfo.Limit * (PageTrack++);
            response = WebBrowser.Instance().GetPage(NetOperation.ReplaceSpacePlus(url));

            var jsonObject = new JSONObject(response);
            var results = jsonObject.Get("results") as JSONArray;

            //omit songs which have already appeared
            for (int i = (PageTrack - 2) * SearchInfo.Limit; i < results.Length; i++)
            {
                // Starts at (PageTrack-2)*Limit, the index just past the previous window, so songs
                // from earlier calls are not queued again.
                Track track = InitTrack(results.Get(i) as JSONObject);
                if (track != null)
                {
                    Tracks.Enqueue(track);
                }
            }

            for (int i = 0; i < SearchInfo.Limit && Tracks.Count > 0; i++)
            {
                // The null check sits inside the loop, so with no Callback nothing is dequeued and
                // the tracks stay queued.
                if (Callback != null)
                {
                    Callback.Invoke(Tracks.Dequeue());
                }
            }
        }

        private void ProcessTotalEntryCount(string resp, Action<int> TotalEntryCountCallback)
        {
            // Reads the count with a regular expression on the raw text rather than through the
            // JSON parser; the pattern needs a comma after the digits. With no match, Groups[1] is
            // empty and Convert.ToInt32 throws FormatException.
            Match match = Regex.Match(resp, "\"resultCount\":(\\d+),", RegexOptions.Singleline);
            TotalEntryCountCallback.Invoke(Convert.ToInt32(match.Groups[1].ToString()));
        }

        public void FindTracksInAlbum(Album album, ConnectorResult result)
        {
            var tracks = new List<Track>();
            string lookup_url = this.BaseUrlLookup + "id=" + album.Id + "&entity=song";
            var response = WebBrowser.Instance().GetPage(NetOperation.ReplaceSpacePlus(lookup_url));
            var jsonObject = new JSONObject(response);
            var results = jsonObject.Get("results") as JSONArray;

            //we need to omit the first result which is name of artist
            for (int i = 0; i < results.Length; i++)
            {
                var item = results.Get(i) as JSONObject;
                // Keeps only entries with trackName, so non-song records in the lookup reply are
                // skipped.
                if (item.ContainsKey("trackName"))
                {
                    tracks.Add(InitTrack(item));
                }
            }
            result.Entries = tracks;
        }

        /// <summary>
        /// Breadth-first expansion: ids scraped from the seed track's page are looked up in order,
        /// and once they run out, the oldest found track's page supplies more ids. count indexes
        /// ids and also caps lookups at maxcount; the outer loop stops when maxcount lookups are
        /// done or no found track is left to expand.
        /// </summary>
        public void FindSimularTracks(Track track, Int32 maxcount, Action<Track> Callback)
        {
            var ids = new List<String>();
            ids.AddRange(ExtractSimularIDFromPage(track));
            var count = 0;
            var foundTracks = new Queue<Track>();
            while (true)
            {
                while (count < ids.Count && count < maxcount)
                {
                    var lookup_url = this.BaseUrlLookup + "id=" + ids[count] + "&entity=song";
                    var response = WebBrowser.Instance().GetPage(lookup_url);
                    var jsonObject = new JSONObject(response);
                    var results = jsonObject.Get("results") as JSONArray;

                    //we need to omit the first result which is name of artist
                    for (int i = 0; i < results.Length; i++)
                    {
                        var item = results.Get(i) as JSONObject;
                        // Only the first song entry of each lookup is used; it is reported through
                        // Callback at once and queued for later expansion.
                        if (item.ContainsKey("trackName"))
                        {
                            Track ftrack = InitTrack(item);
                            foundTracks.Enqueue(ftrack);
                            Callback.Invoke(ftrack);
                            break;
                        }
                    }
                    ++count;
                }
                if (count >= maxcount || foundTracks.Count == 0)
                {
                    break;
                }
                ids.AddRange(ExtractSimularIDFromPage(foundTracks.Dequeue()));
                // removeDuplicates keeps first occurrences in order, so ids already in the list
                // keep their relative order and repeats among the newly added ids are dropped.
                ids = removeDuplicates(ids);
            }
        }

        private static List<String> ExtractSimularIDFromPage(Track t)
        {
            // Fetches the track's store web page through GetPageITunes instead of the JSON API.
            string resp = WebBrowser.Instance().GetPageITunes(t.Url);

            // Matching runs from the "Listeners Also Bought" marker to the page end; without the
            // marker the regex runs on an empty string and an empty list is returned.
            int alsoBought = resp.IndexOf("Listeners Also Bought");
            // Each match is a lockup-info div followed by a link whose href ends in id plus
            // digits; the digits are captured, so an href ending id123 yields 123.
            MatchCollection matches = Regex.Matches(alsoBought < 0 ? String.Empty : resp.Substring(alsoBought), "<div class=\"lockup-info\">.+?<a href=\".+?id(\\d+)\"", RegexOptions.Singleline);
            var ids = new List<String>();
            foreach (Match m in matches)
            {
                ids.Add(m.Groups[1].ToString());
            }
            return ids;
        }

        private static Track InitTrack(JSONObject item)
        {
            // Duration is in whole seconds: trackTimeMillis divided by 1000 with integer division,
            // so 215999 becomes 215.
            Track track = new Track() { Duration = Convert.ToInt32(item.Get("trackTimeMillis").ToString(),CultureInfo.InvariantCulture) / 1000 };
            track.PreviewUrl = item.Get("artworkUrl100") as String;
            track.TrackName = item.Get("trackName") as String;
            track.Url = item.Get("trackViewUrl") as String;
            // The related artist and album are new objects holding only name and id, not shared
            // with other results.
            track.RelatedArtist = new Artist();
            track.RelatedArtist.ArtistName = item.Get("artistName") as String;
            track.RelatedArtist.Id = item.Get("artistId").ToString();
            track.RelatedAlbum = new Album();
            track.RelatedAlbum.AlbumName = item.Get("collectionName") as String;
            track.RelatedAlbum.Id = item.Get("collectionId").ToString();
            return track;
        }

        /// <summary>
        /// Builds an Album from a search or lookup entry, with a related Artist holding just name
        /// and id.
        /// </summary>
        private static Album InitAlbum(JSONObject item)
        {
            Album album= new Album();
            album.AlbumName = item.Get("collectionName") as String;
            album.Id = item.Get("collectionId").ToString();
            album.PreviewUrl = item.Get("artworkUrl100") as String;
            album.Url = item.Get("collectionViewUrl") as String;
            album.RelatedArtist = new Artist();
            album.RelatedArtist.ArtistName = item.Get("artistName") as String;
            album.RelatedArtist.Id = item.Get("artistId").ToString();
            return album;
        }

        /// <summary>
        /// Keeps the first occurrence of each id in original order, using a dictionary as a set;
        /// [a, b, a, c] gives [a, b, c].
        /// </summary>
        static List<String> removeDuplicates(List<String> inputList)
        {
            Dictionary<String, Int32> uniqueStore = new Dictionary<String, Int32>();
            List<String> finalList = new List<String>();
            foreach (String currValue in inputList)
            {
                if (!uniqueStore.ContainsKey(currValue))
                {
                    uniqueStore.Add(currValue, 0);
                    finalList.Add(currValue);
                }
            }
            return finalList;
        }

        public void GetArtistAdditionInfo(Artist artist)
        {
        }

        public void GetAlbumAdditionInfo(Album album)
        {
        }
    }
}
