using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using MixCommon;
using Xvu = MixHardware.Xvu;
using System.Xml.XPath;
using System.Xml;
using System.Globalization;
using MixHardware.Idax300;

namespace MixHardware.Calbox
{
    /// <summary>
    /// The IDAX CAL300
    /// </summary>
    public class Idax300Calbox : Calbox
    {
        /// <summary>
        /// Gets the name of the calibration box.
        /// </summary>
        /// <value>The name of the calibration box.</value>
        public override string Name
        {
            get { return "CAL300"; }
        }

        /// <summary>
        /// Gets the long name of the calibration box.
        /// </summary>
        /// <value>The long name of the calibration box.</value>
        public override string LongName
        {
            get { return "CAL300 IDAX Calibration Box"; }
        }

        /// <summary>
        /// The capacitors are not in GateList, so Load, Save and CreateXml leave them untouched.
        /// </summary>
        public static CalboxGate C1 = new CalboxGate
        {
            Name = "C1",
            NominalValue = 1e-10,
            MuxGate = 101
        };

        public static CalboxGate C2 = new CalboxGate
        {
            Name = "C2",
            NominalValue = 1e-9,
            MuxGate = 102
        };

        public static CalboxGate C3 = new CalboxGate
        {
            Name = "C3",
            NominalValue = 1e-8,
            MuxGate = 103
        };

        public static CalboxGate C4 = new CalboxGate
        {
            Name = "C4",
            NominalValue = 1e-7,
            MuxGate = 104
        };

        public static CalboxGate R1 = new CalboxGate
        {
            Name = "R1",
            NominalValue = 1e2,
            Range = 0.005,
            MuxGate = 105
        };

        public static CalboxGate R2 = new CalboxGate
        {
            Name = "R2",
            NominalValue = 1e3,
            Range = 0.005,
            MuxGate = 106
        };

        public static CalboxGate R3 = new CalboxGate
        {
            Name = "R3",
            NominalValue = 1e4,
            Range = 0.005,
            MuxGate = 107
        };

        public static CalboxGate R4 = new CalboxGate
        {
            Name = "R4",
            NominalValue = 1e5,
            Range = 0.005,
            MuxGate = 108
        };

        public static CalboxGate R5 = new CalboxGate
        {
            Name = "R5",
            NominalValue = 1e6,
            Range = 0.005,
            MuxGate = 109
        };

        public static CalboxGate R6 = new CalboxGate
        {
            Name = "R6",
            NominalValue = 1e7,
            Range = 0.005,
            MuxGate = 110

        };

        /// <summary>
        /// R8 has a wider Range, 0.01, than R1 to R7 at 0.005.
        /// </summary>
        public static CalboxGate R7 = new CalboxGate
        {
            Name = "R7",
            NominalValue = 1e8,
            Range = 0.005,
            MuxGate = 111
        };

        public static CalboxGate R8 = new CalboxGate
        {
            Name = "R8",
            NominalValue = 1e9,
            Range = 0.01,
            MuxGate = 112
        };

        public static CalboxGate CalIn = new CalboxGate();
        public static CalboxGate CalRed = new CalboxGate();
        public static CalboxGate CalBlack = new CalboxGate();
        
        /// <summary>
        /// Navigator for reading the xml file.
        /// </summary>
        private XPathNavigator navigator;

        /// <summary>
        /// Initializes a new instance of the <see cref="Idax300Calbox"/> class.
        /// </summary>
        /// <param name="instr">The platform.</param>
        public Idax300Calbox(Idax300Instrument instr) : base(instr)
        {
            // Intentionally left blank.
        }

        private string DefaultFile
        {
            get { return "IdaxCalbox.xml"; }
        }

        /// <summary>
        /// Gets the list of Gates
        /// </summary>
        /// <value>The list of all of the gates.</value>
        public override List<CalboxGate> GateList
        {
            get { 
                List<CalboxGate> l = new List<CalboxGate>();
                l.Add(R1);
                l.Add(R2);
                l.Add(R3);
                l.Add(R4);
                l.Add(R5);
                l.Add(R6);
                l.Add(R7);
                l.Add(R8);
                return l;
            }
        }

        /// <summary>
        /// Gets the serial of the CalBox.
        /// </summary>
        /// <value>The serial of the CalBox.</value>
        public string Serial
        {
            get;
            set;
        }

        /// <summary>
        /// Load the data from the default file.
        /// </summary>
        public override void Load()
        {
            Load(null);
        }

        /// <summary>
        /// The method to load the CalBox data.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Load(string fileName)
        {
            // Without a name, the shared data folder is preferred; if the file is not there, the
            // relative Data folder is used, whether it exists or not.
            if (String.IsNullOrEmpty(fileName))
            {
                string dirName = "Data" + Path.DirectorySeparatorChar;
                fileName = MixPath.CommonDataDirectory + DefaultFile;
                if (!DefaultFileExists())
                {
                    fileName = dirName + DefaultFile;
                }
            }
            try
            {
                XPathDocument document = new XPathDocument(fileName);
                navigator = document.CreateNavigator();

                // A missing Serial or gate node gives null, so .Value throws and the load is
                // reported as an IOException.
                Serial = navigator.SelectSingleNode("/Calbox/Serial").Value;

                string xpath;
                string realValue;
                string nominalValue;
                foreach (CalboxGate gate in GateList)
                {
                    // Gate entries are matched by the name attribute, unlike the device XML, which
                    // uses the name as the element.
                    xpath = "/Calbox/Resistance[@name='"
                        + gate.Name + "']/";
                    nominalValue = navigator.SelectSingleNode(xpath + "Nominal").Value;
                    realValue = navigator.SelectSingleNode(xpath + "Real").Value;

                    gate.NominalValue = Double.Parse(nominalValue, CultureInfo.InvariantCulture);
                    gate.Value = Double.Parse(realValue, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                // The inner exception is not kept; only its message is copied into the text.
                throw new IOException("Could not open calibration box data file." + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Saves the data to the default file.
        /// </summary>
        /// <returns>Always true.</returns>
        public override bool Save()
        {
            Save(null);
            return true;
        }

        /// <summary>
        /// The method to save the CalBox data.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Save(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                // The relative Data folder is chosen only when IdaxCalbox.xml exists there and none
                // exists in the shared folder, as Load chooses it.
                string dirName = "Data" + Path.DirectorySeparatorChar;
                if (File.Exists(dirName + DefaultFile) && !DefaultFileExists())
                {
                    fileName = dirName + DefaultFile;
                }
                else
                {
                    fileName = MixPath.CommonDataDirectory + DefaultFile;
                }
            }

            XmlDocument doc = new XmlDocument();

            // Create an XML declaration. 
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", null, null);

            // Add the new node to the document.
            doc.AppendChild(xmldecl);
            
            XmlElement root = doc.CreateElement("Calbox");
            doc.AppendChild(root);


            XmlElement serial = doc.CreateElement("Serial");
            serial.InnerText = this.Serial;
            root.AppendChild(serial);

            XmlElement resistance;
            XmlElement nominal;
            XmlElement real;

            foreach (CalboxGate gate in GateList)
            {
                resistance = doc.CreateElement("Resistance");
                resistance.SetAttribute("name", gate.Name);
                root.AppendChild(resistance);

                nominal = doc.CreateElement("Nominal");
                nominal.InnerXml = gate.NominalValue.ToString(CultureInfo.InvariantCulture);
                resistance.AppendChild(nominal);

                real = doc.CreateElement("Real");
                real.InnerXml = gate.Value.ToString(CultureInfo.InvariantCulture);
                resistance.AppendChild(real);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;
            // The StreamWriter takes the settings' encoding, so no BOM is written.
            settings.Encoding = new UTF8Encoding(false);
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream, settings.Encoding);
            XmlWriter xmlWriter = XmlWriter.Create(writer, settings);
            doc.Save(xmlWriter);
            xmlWriter.Close();
            
            // XmlWriter does not support UTF generation without BOM, need to convert StreamWriter to string then convert 
            // to UTF8 without BOM as was done above.
            try
            {
                // Failure is ignored so the write below can still go to a local path.
                Directory.CreateDirectory(MixPath.CommonDataDirectory);
            }
            catch (Exception)
            {
                // Directory.CreateDirectory fails when network is not accessible. To prevent future failure when writing
                // to file below, use local file.
            }
            // Decoding the bytes with UTF8Encoding and writing with WriteAllText saves the text
            // without a byte order mark.
            File.WriteAllText(fileName, new UTF8Encoding().GetString(stream.ToArray()));
        }

        /// <summary>
        /// Determines whether the file specified by default file name exists or not.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if file exists; otherwise, <c>false</c>.
        /// </returns>
        public bool DefaultFileExists()
        {
            return File.Exists(MixPath.CommonDataDirectory + DefaultFile);
        }

        /// <summary>
        /// Creates an XmlElement node from the data.
        /// </summary>
        /// <param name="doc">The document in which the node to written.</param>
        public void CreateXml(XmlDocument doc)
        {
            // Expects doc to have a root element; a document without one throws here.
            XmlNode calibration = doc.DocumentElement.SelectSingleNode("N[@n='Calibration']");
            if (calibration == null)
            {
                XmlElement element = doc.CreateElement("N");
                element.SetAttribute("n", "Calibration");
                calibration = doc.DocumentElement.AppendChild(element);
            }

            // An old Calbox node is replaced, so repeated calls leave only one.
            XmlNode calbox = calibration.SelectSingleNode("N[@n='Calbox']");
            if (calbox != null)
            {
                calibration.RemoveChild(calbox);
            }

            XmlElement elem = doc.CreateElement("N");
            elem.SetAttribute("n", "Calbox");
            calbox = calibration.AppendChild(elem);

            XmlElement name = doc.CreateElement("V");
            name.SetAttribute("n", "Name");
            name.InnerText = this.Name;
            calbox.AppendChild(name);

            XmlElement serial = doc.CreateElement("V");
            serial.SetAttribute("n", "Serial");
            serial.InnerText = this.Serial;
            calbox.AppendChild(serial);

            XmlElement resistance;
            foreach (CalboxGate gate in GateList)
            {
                resistance = doc.CreateElement("V");
                resistance.SetAttribute("n", gate.Name);
                // The "e" format gives six decimals in exponent form, e.g. 100 as 1.000000e+002.
                resistance.InnerText = gate.Value.ToString("e", CultureInfo.InvariantCulture);
                calbox.AppendChild(resistance);
            }

            XmlElement multimeter = doc.CreateElement("N");
            multimeter.SetAttribute("n", "Multimeter");
            XmlNode xmlMultimeter = calbox.AppendChild(multimeter);

            XmlElement multimeterName = doc.CreateElement("V");
            multimeterName.SetAttribute("n", "Name");
            // Multimeter name and id come from application settings, not from the box.
            multimeterName.InnerText = MixHardware.Properties.Settings.Default.MultimeterName;
            xmlMultimeter.AppendChild(multimeterName);

            XmlElement multimeterId = doc.CreateElement("V");
            multimeterId.SetAttribute("n", "Id");
            multimeterId.InnerText = MixHardware.Properties.Settings.Default.MultimeterId;
            xmlMultimeter.AppendChild(multimeterId);
        }
	}
}
