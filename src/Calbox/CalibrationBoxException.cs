using System;

namespace MixHardware.Calbox
{
	public class CalibrationBoxException : Exception
	{
        /// <summary>
        /// Holds the text returned by Message, which is overridden so both constructors control it.
        /// </summary>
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

        /// <summary>
        /// The parameterless form reports that no box was detected.
        /// </summary>
        public CalibrationBoxException() 
            : base()
        {
            message = "Calibration box not detected.";
        }

        public CalibrationBoxException(string message)
            : base(message)
        {
            this.message = message;
        }
	}
}
