using System;

namespace MixHardware
{
    /// <summary>
    /// Exception: climate data value exceeded critical limit.
    /// </summary>
    public class XvuClimateCritException : Exception
    {
        /// <summary>
        /// The climate.
        /// </summary>
        private Xvu.ClimateData climate;

        /// <summary>
        /// Initializes a new instance of the <see cref="XvuClimateCritException"/> class,
        /// with specified climate data.
        /// </summary>
        /// <param name="climate">The climate.</param>
        public XvuClimateCritException(Xvu.ClimateData climate)
        {
            // The climate reading is kept rather than formatted here, so the message reflects its
            // fields when Message is read, not when the exception is created.
            this.climate = climate;
        }

        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        /// <returns>Message text.</returns>
        public override string Message
        {
            get
            {
                // Value and limit print with two decimals and share the reading's unit, so
                // identical unit text appears twice.
                return string.Format("Climate data for {0} {1:0.00} {2} is above critical limit {3:0.00} {2}.",
                    climate.LongName, climate.Value, climate.Unit, climate.Crit);
            }
        }
    }
}
