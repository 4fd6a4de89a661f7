using System;
using MixHardware;

namespace MixHardware
{
    /// <summary>
    /// MCU ping exception.
    /// </summary>
    public abstract class McuPingException : InstrExcException
    {
        #region Enum
        /// <summary>
        /// MCU exception type.
        /// </summary>
        protected enum McuExcType
        {
            /// <summary>
            /// No reply.
            /// </summary>
            NoReply,

            /// <summary>
            /// Version.
            /// </summary>
            Version
        }
        #endregion

        #region Constants
        /// <summary>
        /// AMX ping string.
        /// </summary>
        private const string AmxPingStr = "AMXPing";

        /// <summary>
        /// CRB ping string.
        /// </summary>
        private const string CrbPingStr = "CRBPing";
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="McuPingException"/> class.
        /// </summary>
        /// <param name="request">Ping request.</param>
        /// <param name="error">Error response of the ping on a write/ request.</param>
        protected McuPingException(string request, string error)
            : base(request, error)
        {
        }
        #endregion

        #region Static interface
        /// <summary>
        /// Tries to throw an MCU ping exception.
        /// </summary>
        /// <param name="request">Ping request.</param>
        /// <param name="error">Error response of the ping on a write/ request.</param>
        internal static void TryThrow(string request, string error)
        {
            // Prefixes are tried in order, and the first match consumes its prefix. A response
            // that names neither board throws nothing.
            if (IsMatch(ref error, AmxPingStr))
                TryThrow(request, error, typeof(AmxNoReplyException), typeof(AmxVersionException));
            else if (IsMatch(ref error, CrbPingStr))
                TryThrow(request, error, typeof(XvuNoReplyException), typeof(XvuVersionException));
        }

        /// <summary>
        /// Tries to throw the specified MCU exception.
        /// </summary>
        /// <param name="request">Ping request.</param>
        /// <param name="error">Error response of the ping on a write/ request.</param>
        /// <param name="noReplyExc">No reply exception to throw if matched.</param>
        /// <param name="versionExc">Version exception to throw if matched.</param>
        private static void TryThrow(string request, string error, Type noReplyExc, Type versionExc)
        {
            // Checks are case-insensitive, and "no reply" is tested before "version". A response
            // containing both throws the no-reply type. A response containing neither returns
            // without throwing.
            if (error.ToLower().Contains("no reply")) // matched no reply
                throw (Exception) Activator.CreateInstance(noReplyExc, request, error);
            if (error.ToLower().Contains("version")) // matched version
                throw (Exception) Activator.CreateInstance(versionExc, request, error);
        }
        #endregion
    }
}
