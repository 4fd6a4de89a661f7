using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MixCommon;
using System.IO;

namespace MixHardware.Cdax605
{
    /// <summary>
    /// All file and XML methods are empty; Load and Save do nothing and report success.
    /// </summary>
    public class Cdax605Calbox : MixHardware.Calbox.Calbox
    {
        public override string Name
        {
            get { return "CDAX 605"; }
        }

        public override string LongName
        {
            get { return "CDAX 605 Calibration"; }
        }

        public Cdax605Calbox(Cdax605Instrument instr) : base(instr)
        {
        }

        /// <summary>
        /// Gets the default file.
        /// </summary>
        private string DefaultFile
        {
            get { return "IdaxCalbox.xml"; }
        }

        /// <summary>
        /// Gets the Gate List.
        /// </summary>
        public override List<Calbox.CalboxGate> GateList
        {
            // Returns null, not an empty list, so callers iterating GateList must check for null.
            get { return null; }
        }

        /// <summary>
        /// Gets the serial number.
        /// </summary>
        public string Serial
        {
            get;
            set;
        }
        
        /// <summary>
        /// Load data from the default file.
        /// </summary>
        public override void Load()
        {
            Load(null);
        }

        /// <summary>
        /// Loads the data from the specified file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Load(string fileName)
        {
            return;
        }

        /// <summary>
        /// Saves the data to the default file.
        /// </summary>
        /// <returns></returns>
        public override bool Save()
        {
            return true;
        }

        /// <summary>
        /// The method to save the CalBox data.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Save(string fileName)
        {
            return;
        }

        /// <summary>
        /// Check for the existence of the default file.
        /// </summary>
        /// <returns></returns>
        public bool DefaultFileExists()
        {
            // Looks for the same IdaxCalbox.xml file name as the CAL300 class.
            return File.Exists(MixPath.CommonDataDirectory + DefaultFile);
        }

        /// <summary>
        /// Creates an XmlElement node from the data.
        /// </summary>
        /// <param name="doc">The document in which the node to written.</param>
        public void CreateXml(XmlDocument doc)
        {
            return;
        }

    }
}
