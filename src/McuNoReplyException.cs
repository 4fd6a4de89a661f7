using MixHardware;

namespace MixHardware
{
    /// <summary>
    /// MCU no reply exception.
    /// </summary>
    internal class McuNoReplyException : McuPingException
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="McuNoReplyException"/> class.
        /// </summary>
        /// <param name="request">No reply request.</param>
        /// <param name="error">Error response of the request.</param>
        public McuNoReplyException(string request, string error)
            : base(request, error)
        {
        }
        #endregion
    }

    /// <summary>
    /// AMX no reply exception.
    /// </summary>
    internal class AmxNoReplyException : McuNoReplyException
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="AmxNoReplyException"/> class.
        /// </summary>
        /// <param name="request">No reply request.</param>
        /// <param name="error">Error response of the request.</param>
        public AmxNoReplyException(string request, string error)
            : base(request, error)
        {
        }
        #endregion
    }
}
