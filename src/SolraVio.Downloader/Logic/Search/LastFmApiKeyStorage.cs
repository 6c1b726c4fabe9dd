namespace SolraVio.Downloader.Logic.Search
{
    using System;

    /// <summary>
    /// Keeps the Last.fm API key.
    /// </summary>
    public static class LastFmApiKeyStorage
    {
        /// <summary>
        /// Get the Last.fm API key from the environment variable LASTFM_API_KEY.
        /// </summary>
        /// <returns>
        /// The key, empty when unset.
        /// </returns>
        public static string GetKey()
        {
            // An unset variable gives an empty string, never null.
            return Environment.GetEnvironmentVariable("LASTFM_API_KEY") ?? string.Empty;
        }
    }
}
