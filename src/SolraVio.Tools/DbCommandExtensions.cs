namespace SolraVio.Tools
{
    using System.Data.Common;

    /// <summary>
    /// Helpers for database commands.
    /// </summary>
    public static class DbCommandExtensions
    {
        /// <summary>
        /// Add a parameter with the value for the next '?' of the command.
        /// </summary>
        /// <param name="command">
        /// Command.
        /// </param>
        /// <param name="value">
        /// Parameter value.
        /// </param>
        public static void AddParameter(this DbCommand command, object value)
        {
            // The parameter has no name and binds by position, so values must be added in the
            // order of the '?' marks.
            DbParameter parameter = command.CreateParameter();
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
