using System.Collections.Generic;
using System.Xml;

namespace MixHardware.Calbox
{
    public abstract class Calbox
    {
        /// <summary>
        /// Gets the Name of the calibration box.
        /// </summary>
        /// <value>The Name of the calibration box.</value>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the Long Name of the calibration box.
        /// </summary>
        /// <value>The Long Name of the calibration box.</value>
        public abstract string LongName { get; }

        /// <summary>
        /// Gets the list of Gates
        /// </summary>
        /// <value>The list of all of the gates.</value>
        public abstract List<CalboxGate> GateList { get; }

        /// <summary>
        /// Cached device XML; Load returns early when it is already set, so it acts as the marker
        /// of a successful read.
        /// </summary>
        public XmlDocument CalboxXmlDoc { get; protected set; }

        protected IdaxPlatform Instr { get; private set; }

        /// <summary>
        /// Populates the gates with the proper calibration values.
        /// </summary>
        public abstract void Load();

        /// <summary>
        /// Saves the data to the Calbox.
        /// </summary>
        /// <returns>True is data was written successfully.</returns>
        public abstract bool Save();

        /// <summary>
        /// Subclasses pass the platform that reads and writes the calibration data.
        /// </summary>
        protected Calbox(IdaxPlatform instr)
        {
            Instr = instr;
        }
    }
}
