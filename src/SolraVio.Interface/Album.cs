namespace SolraVio.Interface
{
    using System;

    /// <summary>
    /// Album found by a connector.
    /// </summary>
    public class Album
    {
        /// <summary>
        /// Get or set album name.
        /// </summary>
        public string AlbumName { get; set; }

        /// <summary>
        /// Get or set the album's artist.
        /// </summary>
        public Artist RelatedArtist { get; set; }

        /// <summary>
        /// Get or set the source's id of the album.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Get or set album page url.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Get or set MusicBrainz id.
        /// </summary>
        public string Mbid { get; set; }

        /// <summary>
        /// Get or set cover image url.
        /// </summary>
        public string PreviewUrl { get; set; }

        /// <summary>
        /// Get or set release date.
        /// </summary>
        public DateTime ReleaseDate { get; set; }
    }
}
