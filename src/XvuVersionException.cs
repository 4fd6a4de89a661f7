using System;

namespace MixHardware
{
    /// <summary>
    /// Exception: microcontroller firmware version mismatch.
    /// </summary>
    internal class XvuVersionException : McuVersionException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XvuVersionException"/> class,
        /// with specified request and error.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="error">The error message.</param>
        public XvuVersionException(string request, string error)
            : base(request, error)
        {
        }
    }
}
