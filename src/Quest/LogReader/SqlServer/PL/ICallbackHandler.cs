namespace Quest.LogReader.SqlServer.PL
{
    /// <summary>
    /// What a log reader asks of its caller while it loads.
    /// </summary>
    public interface ICallbackHandler
    {
        /// <summary>
        /// Asks whether to go on past the problem that the message tells of.
        /// </summary>
        bool QueryContinue(string type, bool repeat, string message);

        /// <summary>
        /// Asks for the password of an encrypted target; false when none was given.
        /// </summary>
        bool QueryPassword(object target, out string password);

        bool QueryData();

        /// <summary>
        /// Polled while loading; once true, the load stops.
        /// </summary>
        bool IsCanceled { get; }

        void ShowWarning(string message);
    }
}
