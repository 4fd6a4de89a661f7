namespace MixHardware
{
    /// <summary>
    /// Instrument exception on a voltage pattern loading request.
    /// </summary>
    public abstract class InstrExcException : IdaxNakException
    {
        #region Constants
        /// <summary>
        /// Instrument exception expected response prefix.
        /// </summary>
        private const string ExceptionStr = "EXCEPTION";
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="InstrExcException"/> class.
        /// </summary>
        /// <param name="request">Voltage pattern loading request.</param>
        /// <param name="error">Error response to the loading request.</param>
        protected InstrExcException(string request, string error)
            : base(request, error)
        {
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Determines whether the error response matches expected instrument exception string.
        /// </summary>
        /// <param name="error">Error response to a write/ request. It becomes the raw response string if successful.</param>
        /// <param name="prefix">Prefix to match.</param>
        /// <returns><c>true</c> if the error response matches expected instrument exception string;
        /// <c>false</c> otherwise.</returns>
        protected static bool IsMatch(ref string error, string prefix)
        {
            // Matching is ordinal-sensitive and culture-dependent because StartsWith uses the
            // current culture here. A null error throws NullReferenceException. An error equal to
            // the prefix still matches and leaves an empty remainder.
            if (!error.StartsWith(prefix))
                return false;
            // The prefix is stripped only on a match, so a failed match leaves the caller's string
            // untouched for the next prefix test.
            RemovePrefix(ref error, prefix);
            return true;
        }

        /// <summary>
        /// Removes prefix from string.
        /// </summary>
        /// <param name="error">Error response to a write/ request. It becomes the raw response string if successful.</param>
        /// <param name="prefix">Prefix to match.</param>
        private static void RemovePrefix(ref string error, string prefix)
        {
            // The remainder is trimmed so the next prefix check sees its first word directly. For
            // example, "EXCEPTION  AMXPing no reply" becomes "AMXPing no reply".
            error = error.Substring(prefix.Length).Trim();
        }
        #endregion

        #region Static interface
        /// <summary>
        /// Tries to throw an instrument exception.
        /// </summary>
        /// <param name="request">Voltage pattern loading request.</param>
        /// <param name="error">Error response to the request.</param>
        internal static void TryThrow(string request, string error)
        {
            // Only responses that begin with "EXCEPTION" are classified. Any other error returns
            // quietly, and the caller keeps handling it as a plain NAK.
            if (!IsMatch(ref error, ExceptionStr))
                return;
            // The stripped remainder is passed on, so the ping check matches against text that
            // follows "EXCEPTION".
            McuPingException.TryThrow(request, error);
        }
        #endregion
    }
}
