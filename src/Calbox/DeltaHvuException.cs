namespace MixHardware.Calbox
{
    /// <summary>
    /// Message is fixed, whatever the base receives.
    /// </summary>
    class DeltaHvuException : CalibrationBoxException
    {
        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        /// <value></value>
        /// <returns>The error message that explains the reason for the exception, 
        /// or an empty string("").</returns>
        public override string Message
        {
            get { return "Delta High Voltage Unit not detected."; }
        }

        public DeltaHvuException() 
        { }
    }
}
