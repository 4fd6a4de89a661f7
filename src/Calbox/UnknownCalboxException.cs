using System;

namespace MixHardware.Calbox
{
    public class UnknownCalboxException : Exception
    {
        private string message;

        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        /// <value></value>
        /// <returns>The error message that explains the reason for the exception, 
        /// or an empty string("").</returns>
        public override string Message
        {
            get { return message; }
        }

        public UnknownCalboxException(string message)
            : base()
        {
            this.message = message;
        }
    }
}
