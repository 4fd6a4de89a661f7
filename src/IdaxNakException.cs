using System;

namespace MixHardware
{
    /// <summary>
    /// Defines exceptions thrown when the instrument NAKs a command.
    /// This exception indicates that the instrument received the command, but 
    /// it was rejected as not valid (could be due to a bad parameter, or being
    /// in the wrong state etc).
    /// </summary>
    
        public class IdaxNakException : Exception
        {
            /// <summary>
            /// Gets or sets the request.
            /// </summary>
            /// <value>The request.</value>
            public string Request
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets or sets the error.
            /// </summary>
            /// <value>The error.</value>
            public string Error
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets a message that describes the current exception.
            /// </summary>
            /// <value></value>
            /// <returns>The error message that explains the reason for the exception, 
            /// or an empty string("").</returns>
            public override string Message
            {
                get
                {
                    // The message is fixed; the request and the device's error text are kept only
                    // in Request and Error.
                    return "An error occurred when sending a command to the instrument.";
                }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="IdaxNakException"/> class.
            /// </summary>
            /// <param name="request">The request.</param>
            /// <param name="error">The error.</param>
            public IdaxNakException(string request, string error)
            {
                Request = request;
                Error = error;
            }

            /// <summary>
            /// Gives InstrExcException the first chance to throw for this request and error; only
            /// if it returns is a NAK exception thrown.
            /// </summary>
            internal static void Throw(string request, string error)
            {
                InstrExcException.TryThrow(request, error);

                throw new IdaxNakException(request, error);
            }
        }
    
}
