namespace SolraVio.Interface
{
    /// <summary>
    /// Artist found by a connector.
    /// </summary>
    public class Artist
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Artist"/> class.
        /// </summary>
        public Artist()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Artist"/> class.
        /// </summary>
        /// <param name="name">
        /// Artist name.
        /// </param>
        public Artist(string name)
        {
            // Only the name is set. Id, Url, Mbid and PreviewUrl stay null until a connector fills
            // them, and a null name is stored as given.
            ArtistName = name;
        }

        /// <summary>
        /// Get or set artist name.
        /// </summary>
        public string ArtistName { get; set; }

        /// <summary>
        /// Get or set the source's id of the artist.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Get or set artist page url.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Get or set MusicBrainz id.
        /// </summary>
        public string Mbid { get; set; }

        /// <summary>
        /// Get or set image url.
        /// </summary>
        public string PreviewUrl { get; set; }
    }
}
