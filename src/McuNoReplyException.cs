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
        /// Copy constructor.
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
        /// Copy constructor.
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
