namespace SolraVio.Misc
{
    /// <summary>
    /// Helpers for urls.
    /// </summary>
    public static class NetOperation
    {
        /// <summary>
        /// Replace spaces with '+', as search urls want.
        /// </summary>
        /// <param name="url">
        /// Url.
        /// </param>
        /// <returns>
        /// Url without spaces.
        /// </returns>
        public static string ReplaceSpacePlus(string url)
        {
            // Only spaces change. '+', '&' and other reserved characters pass through unescaped,
            // and a null url throws.
            return url.Replace(' ', '+');
        }
    }
}
