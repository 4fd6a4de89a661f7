using System;

namespace MixHardware
{
    /// <summary>
    /// Exception: microcontroller request timed out.
    /// </summary>
    internal class XvuNoReplyException : McuNoReplyException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XvuNoReplyException"/> class,
        /// with specified request and error.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="error">The error message.</param>
        public XvuNoReplyException(string request, string error)
            : base(request, error)
        {
        }
    }
}
