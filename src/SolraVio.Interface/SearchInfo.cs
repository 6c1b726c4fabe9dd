namespace SolraVio.Interface
{
    /// <summary>
    /// What to search for.
    /// </summary>
    public class SearchInfo
    {
        /// <summary>
        /// Get or set the keyword to search by.
        /// </summary>
        public string Keyword { get; set; }

        /// <summary>
        /// Get or set the number of entries in one page of results.
        /// </summary>
        public int Limit { get; set; }
    }
}
