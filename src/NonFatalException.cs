/*
 * Base class for recoverable errors; both the parameterless form and a null message fall back to
 * the TaskException resource text.
 */
using System;

namespace MixHardware
{
    public class NonFatalException : Exception
    {
        public override string Message { get { return (base.Message == null) ? Properties.Resources.TaskException : base.Message; } }
        public NonFatalException(String message) : base(message) { }
        public NonFatalException() : base(Properties.Resources.TaskException) { }
    }
}
