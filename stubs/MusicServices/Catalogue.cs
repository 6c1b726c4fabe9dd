// Part of the stand-in web server for the Last.fm API and the iTunes Search API:
// the catalogue that every answer is computed from.
namespace MusicServices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    /// <summary>
    /// Artists with their albums and the albums' tracks.
    /// </summary>
    public class Catalogue
    {
        /// <summary>
        /// Get or set the artists.
        /// </summary>
        public List<CatalogueArtist> Artists { get; set; }

        /// <summary>
        /// Get every entry by its id; ids are unique across artists, albums and tracks.
        /// </summary>
        public Dictionary<long, object> ById { get; } = new Dictionary<long, object>();

        /// <summary>
        /// Get all albums.
        /// </summary>
        public IEnumerable<CatalogueAlbum> Albums
        {
            get { return Artists.SelectMany(a => a.Albums); }
        }

        /// <summary>
        /// Get all tracks.
        /// </summary>
        public IEnumerable<CatalogueTrack> Tracks
        {
            get { return Albums.SelectMany(a => a.Tracks); }
        }

        /// <summary>
        /// Read a catalogue file and number its entries.
        /// </summary>
        /// <param name="path">
        /// Catalogue file.
        /// </param>
        /// <returns>
        /// The catalogue.
        /// </returns>
        public static Catalogue Load(string path)
        {
            Catalogue catalogue = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            long id = 1000;
            foreach (CatalogueArtist artist in catalogue.Artists)
            {
                catalogue.ById[artist.Id = ++id] = artist;
                foreach (CatalogueAlbum album in artist.Albums)
                {
                    album.Artist = artist;
                    catalogue.ById[album.Id = ++id] = album;
                    foreach (CatalogueTrack track in album.Tracks)
                    {
                        track.Album = album;
                        catalogue.ById[track.Id = ++id] = track;
                    }
                }
            }
            return catalogue;
        }

        /// <summary>
        /// Tell whether a name is the one asked for, in any case.
        /// </summary>
        /// <param name="name">
        /// Name in the catalogue.
        /// </param>
        /// <param name="asked">
        /// Name asked for.
        /// </param>
        /// <returns>
        /// True when they are the same.
        /// </returns>
        public static bool Same(string name, string asked)
        {
            return string.Equals(name, asked, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tell whether a name contains a keyword, in any case.
        /// </summary>
        /// <param name="name">
        /// Name in the catalogue.
        /// </param>
        /// <param name="keyword">
        /// Keyword.
        /// </param>
        /// <returns>
        /// True when it does.
        /// </returns>
        public static bool Contains(string name, string keyword)
        {
            return name.IndexOf(keyword ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// An artist.
    /// </summary>
    public class CatalogueArtist
    {
        /// <summary>
        /// Get or set the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get or set the MusicBrainz id.
        /// </summary>
        public string Mbid { get; set; }

        /// <summary>
        /// Get or set the genre; tracks of one genre are similar.
        /// </summary>
        public string Genre { get; set; }

        /// <summary>
        /// Get or set the albums.
        /// </summary>
        public List<CatalogueAlbum> Albums { get; set; }

        /// <summary>
        /// Get or set the id.
        /// </summary>
        public long Id { get; set; }
    }

    /// <summary>
    /// An album.
    /// </summary>
    public class CatalogueAlbum
    {
        /// <summary>
        /// Get or set the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get or set the MusicBrainz id.
        /// </summary>
        public string Mbid { get; set; }

        /// <summary>
        /// Get or set the release date.
        /// </summary>
        public DateTime Released { get; set; }

        /// <summary>
        /// Get or set the tracks.
        /// </summary>
        public List<CatalogueTrack> Tracks { get; set; }

        /// <summary>
        /// Get or set the id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Get or set the artist.
        /// </summary>
        public CatalogueArtist Artist { get; set; }
    }

    /// <summary>
    /// A track.
    /// </summary>
    public class CatalogueTrack
    {
        /// <summary>
        /// Get or set the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get or set the duration in seconds.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Get or set the id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Get or set the album.
        /// </summary>
        public CatalogueAlbum Album { get; set; }

        /// <summary>
        /// Get the artist.
        /// </summary>
        public CatalogueArtist Artist
        {
            get { return Album.Artist; }
        }

        /// <summary>
        /// Get the other tracks of the same genre.
        /// </summary>
        /// <param name="catalogue">
        /// Catalogue.
        /// </param>
        /// <returns>
        /// Similar tracks.
        /// </returns>
        public IEnumerable<CatalogueTrack> Similar(Catalogue catalogue)
        {
            return catalogue.Tracks.Where(t => t != this && Catalogue.Same(t.Artist.Genre, Artist.Genre));
        }
    }
}
