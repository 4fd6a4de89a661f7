using System;

namespace MixHardware.Calbox
{
	/// <summary>
	/// Plain data holder; the nullable limits stay null when a gate does not define them.
	/// </summary>
	public class CalboxGate : IHardwareGate
	{
        /// <summary>
        /// Gets the short name of the gate
        /// </summary>
        /// <value>The Name of the gate.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets the long name of the gate.
        /// </summary>
        /// <value>The Full Name of the gate.</value>
        public string LongName { get; set; }

        /// <summary>
        /// Gets the value of the gate.
        /// </summary>
        /// <value>The value.</value>
        public double Value { get; set; }

        /// <summary>
        /// Gets the nominal value.
        /// </summary>
        /// <value>The nominal value.</value>
        public double NominalValue  { get; set; }

        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        /// <value>The minimum value.</value>
        public double? MinValue { get; set; }

        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        /// <value>The maximum value.</value>
        public double? MaxValue  { get; set; }

        /// <summary>
        /// Gets the range.
        /// </summary>
        /// <value>The range.</value>
        public double? Range  { get; set; }

        /// <summary>
        /// Gets the mux gate.
        /// </summary>
        /// <value>The mux gate.</value>
        public int MuxGate  { get; set; }

        /// <summary>
        /// Gets the 'output' gate.
        /// </summary>
        /// <value>The 'output' gate.</value>
        public CalboxGate Out  { get; set; }
    }
}
