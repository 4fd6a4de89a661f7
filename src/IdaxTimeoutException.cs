/*
 * Exception with a fixed timeout message, thrown when Reset fails during WaitOnline in the
 * instrument classes.
 */
using System;

namespace MixHardware
{
    public class IdaxTimeoutException : Exception
    {
        public override string Message
        {
            get
            {
                return "Timeout occurred when communicating with the instrument.";
            }
        }

        public IdaxTimeoutException() : base() { }
    }
}
