namespace SolraVio.Interface
{
    /// <summary>
    /// Track found by a connector.
    /// </summary>
    public class Track
    {
        /// <summary>
        /// Get or set track name.
        /// </summary>
        public string TrackName { get; set; }

        /// <summary>
        /// Get or set the track's artist.
        /// </summary>
        public Artist RelatedArtist { get; set; }

        /// <summary>
        /// Get or set the track's album; a new track holds an empty album.
        /// </summary>
        public Album RelatedAlbum { get; set; } = new Album();

        /// <summary>
        /// Get or set duration in seconds.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Get or set the source's id of the track.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Get or set track url: a page, or a file path for local tracks.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Get or set image url.
        /// </summary>
        public string PreviewUrl { get; set; }
    }
}
