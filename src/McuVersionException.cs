using System;

namespace MixHardware
{
    /// <summary>
    ///     MCU version exception.
    /// </summary>
    public class McuVersionException : McuPingException
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="McuVersionException"/> class.
        /// </summary>
        /// <param name="request">Version request.</param>
        /// <param name="error">Error response of the request.</param>
        public McuVersionException(string request, string error)
            : base(request, error)
        {
        }
        #endregion
    }

    /// <summary>
    /// AMX version exception.
    /// </summary>
    internal class AmxVersionException : McuVersionException
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="AmxVersionException"/> class.
        /// </summary>
        /// <param name="request">Version request.</param>
        /// <param name="error">Error response of the request.</param>
        public AmxVersionException(string request, string error)
            : base(request, error)
        {
        }
        #endregion
    }
}
