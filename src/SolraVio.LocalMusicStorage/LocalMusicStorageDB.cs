namespace SolraVio.LocalMusicStorage
{
    using System;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.IO;

    using SimMetrics.Net.API;
    using SimMetrics.Net.Metric;

    /// <summary>
    /// The user's music library: an SQLite file with the table files.
    /// </summary>
    public class LocalMusicStorageDB : IDisposable
    {
        /// <summary>
        /// Get or set the path of the library file.
        /// </summary>
        public static string DatabasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraVio", "LocalMusicStorage.db");

        /// <summary>
        /// Schema of the library; artist, album and title are the lower-cased ar, al and t, duration is in TimeSpan ticks.
        /// </summary>
        private const string Schema = "CREATE TABLE IF NOT EXISTS files (path TEXT, ar TEXT, al TEXT, t TEXT, artist TEXT, album TEXT, title TEXT, duration INTEGER, bitrate INTEGER)";

        /// <summary>
        /// Get the open connection.
        /// </summary>
        public DbConnection Connection { get; private set; }

        /// <summary>
        /// Open the library file at DatabasePath, creating it when missing.
        /// </summary>
        /// <returns>
        /// The open library.
        /// </returns>
        public static LocalMusicStorageDB Create()
        {
            // SQLite does not create missing folders, so the folder is made first. An existing
            // folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath)));
            // The builder quotes the path, so a ';' or '=' in it cannot break the connection
            // string.
            SQLiteConnection connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
            connection.Open();
            // Functions are bound after Open and only to this connection. The argument counts
            // given here must match how queries call them.
            connection.BindFunction(new SQLiteFunctionAttribute("SmithWatermanCompare", 2, FunctionType.Scalar), new SmithWatermanCompare());
            connection.BindFunction(new SQLiteFunctionAttribute("SmartTrackSearch", 4, FunctionType.Scalar), new SmartTrackSearch());
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = Schema;
                // IF NOT EXISTS keeps the rows of an existing library each time it is opened.
                command.ExecuteNonQuery();
            }
            return new LocalMusicStorageDB { Connection = connection };
        }

        /// <summary>
        /// Close the library.
        /// </summary>
        public void Dispose()
        {
            Connection.Dispose();
        }

        /// <summary>
        /// SQL function SmithWatermanCompare(text, keyword): their similarity.
        /// </summary>
        private class SmithWatermanCompare : SQLiteFunction
        {
            /// <summary>
            /// Metric for comparison.
            /// </summary>
            protected readonly AbstractStringMetric Metric = new SmithWaterman();

            /// <summary>
            /// Compare the first argument with the last one.
            /// </summary>
            /// <param name="args">
            /// Arguments.
            /// </param>
            /// <returns>
            /// Similarity from 0 to 1.
            /// </returns>
            public override object Invoke(object[] args)
            {
                // SQL NULL arrives as DBNull and a number as a non-string, so both are compared as
                // empty text.
                return Metric.GetSimilarity(args[0] as string ?? string.Empty, args[1] as string ?? string.Empty);
            }
        }

        /// <summary>
        /// SQL function SmartTrackSearch(artist, album, title, keyword): best similarity of the keyword against the non-empty parts.
        /// </summary>
        private class SmartTrackSearch : SmithWatermanCompare
        {
            /// <summary>
            /// Compare the keyword with each non-empty part.
            /// </summary>
            /// <param name="args">
            /// Arguments.
            /// </param>
            /// <returns>
            /// Best similarity from 0 to 1.
            /// </returns>
            public override object Invoke(object[] args)
            {
                // Arguments 0 to 2 are artist, album and title, and the keyword comes last.
                string keyword = args[3] as string ?? string.Empty;
                double best = 0;
                for (int i = 0; i < 3; i++)
                {
                    string part = args[i] as string;
                    if (!string.IsNullOrEmpty(part))
                    {
                        // The best part wins, so a keyword matching only the title scores as high
                        // as one matching all three. A row with every part empty scores 0.
                        best = Math.Max(best, Metric.GetSimilarity(part, keyword));
                    }
                }
                return best;
            }
        }
    }
}
