/*
 * Keeps the calibration values of a Delta calibration box in static gates and moves them to and
 * from XML held by the device. Load checks the device, reads the XML through the platform's Xvu,
 * caches it in CalboxXmlDoc and parses each gate's Nominal and Real values and the transformer
 * ratio TR. Save checks the device again, starts from the cached document or a fresh read,
 * replaces the Resistance section and the TR element, and writes the whole document back. Because
 * the gates are static, values loaded through one instance are seen by every instance, including
 * DeltaHvu, which derives from this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using MixHardware.Delta;
using Xvu = MixHardware.Xvu;
using System.Xml.XPath;
using System.IO;
using System.Globalization;

namespace MixHardware.Calbox
{
    public class DeltaCalbox : Calbox
    {
        /// <summary>
        /// Gets the Name of the calibration box.
        /// </summary>
        /// <value>The Name of the calibration box.</value>
        public override string Name
        {
            get { return "CAL4000"; }
        }

        /// <summary>
        /// Gets the Long Name of the calibration box.
        /// </summary>
        /// <value>The Long Name of the calibration box.</value>
        public override string LongName
        {
            get { return "CAL4000 Delta 4000 Calibration Box"; }
        }

        private const string RootName = "CalibrationBox";

        /// <summary>
        /// Initializes a new instance of the <see cref="DeltaCalbox"/> class.
        /// </summary>
        /// <param name="instr">The instr.</param>
        public DeltaCalbox(DeltaInstrument instr) : base(instr)
        {
            // Intentionally left blank.
        }

        /// <summary>
        /// Gets the list of Gates.  If there are no gates, an empty list is returned.
        /// </summary>
        /// <value>The list of all of the gates.</value>
        public override List<CalboxGate> GateList
        {
            get
            {
                // Each call builds a new list, but it holds the same static gates, so values set
                // through it change the gates for every instance.
                List<CalboxGate> l = new List<CalboxGate>();
                l.Add(R1);
                l.Add(R2);
                l.Add(R3);
                l.Add(R4);
                return l;
            }
        }

        /// <summary>
        /// Declared before R1 to R4 because static initializers run in textual order; moved below
        /// them, each Out would be set to null.
        /// </summary>
        public static CalboxGate R1Gen = new CalboxGate();
        public static CalboxGate R2Gen = new CalboxGate();
        public static CalboxGate R3Gen = new CalboxGate();
        public static CalboxGate R4Gen = new CalboxGate();

        public static CalboxGate R1 = new CalboxGate
        {
            Name = "R1",
            LongName = "10 Ω",
            NominalValue = 10.0,
            Range = 0.01,
            Out = R1Gen
        };

        public static CalboxGate R2 = new CalboxGate
        {
            Name = "R2",
            LongName = "50 Ω",
            NominalValue = 50.0,
            Range = 0.01,
            Out = R2Gen
        };

        public static CalboxGate R3 = new CalboxGate
        {
            Name = "R3",
            LongName = "820 Ω",
            NominalValue = 820.0,
            Range = 0.01,
            Out = R3Gen
        };

        public static CalboxGate R4 = new CalboxGate
        {
            Name = "R4",
            LongName = "15 kΩ",
            NominalValue = 15000,
            Range = 0.01,
            Out = R4Gen
        };
        public static CalboxGate Demo = new CalboxGate();
        public static CalboxGate DemoGen = new CalboxGate();

        public static CalboxGate MeasRed = new CalboxGate();
        public static CalboxGate DmmRed = new CalboxGate();
        public static CalboxGate DmmBlack = new CalboxGate();

        public static CalboxGate Switch = new CalboxGate();
        public static CalboxGate SwitchMeasRed = new CalboxGate();
        public static CalboxGate SwitchGen = new CalboxGate();

        /// <summary>
        /// Gets the transformer ratio.
        /// </summary>
        /// <value>The transformer ratio.</value>
        public double? TR { get; set; }

        /// <summary>
        /// Populates the gates with the proper calibration values.
        /// </summary>
        public override void Load()
        {
            // The device check comes before the cache test, so even a cached Load throws
            // UnknownCalboxException when another device is connected.
            CheckDevice();

            // Data is read from the device until a read succeeds; later calls keep the values
            // already held in the gates.
            if (CalboxXmlDoc != null)
                return;

            Exception firstEx = null;

            // Read outside the try, so a failed read propagates as is and CalboxXmlDoc stays null.
            string bufferRead = Instr.Xvu.ReadCalibration();

            try
            {
                // The same text is parsed twice: the XmlDocument is kept for Save to edit, while
                // the XPathDocument below serves the queries.
                MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(bufferRead));
                CalboxXmlDoc = new XmlDocument();
                CalboxXmlDoc.Load(mem);

                mem = new MemoryStream(Encoding.UTF8.GetBytes(bufferRead));
                XPathDocument doc = new XPathDocument(mem);
                XPathNavigator nav = doc.CreateNavigator();

                XmlElement root = CalboxXmlDoc.DocumentElement;
                // A wrong root throws CalibrationBoxException, which the first catch takes: the
                // cache is cleared and the exception rethrown, not wrapped.
                if (root.Name != RootName)
                {
                    throw new CalibrationBoxException("Calibration box data is not valid.");
                }


                // A gate that fails is recorded and the loop goes on, so the other gates still
                // load; only the first error is kept.
                foreach (CalboxGate gate in GateList)
                {
                    try
                    {
                        // For R1 the queries are //Resistance/R1/Nominal and //Resistance/R1/Real,
                        // the elements Save writes.
                        string xpath = @"//Resistance/" + gate.Name + "/";
                        string nominal = nav.SelectSingleNode(xpath + "Nominal").Value;
                        string real = nav.SelectSingleNode(xpath + "Real").Value;

                        // Both nodes are read before parsing, so a missing Real leaves the gate
                        // untouched, while an unparsable Real leaves the new nominal in place with
                        // the old value.
                        gate.NominalValue = Double.Parse(nominal, CultureInfo.InvariantCulture);
                        gate.Value = Double.Parse(real, CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        if (firstEx == null)
                        {
                            firstEx = ex;
                        }
                    }

                }

                try
                {
                    string ratio = nav.SelectSingleNode("//Transformer/TR").Value;

                    // A missing Transformer/TR makes .Value throw on a null node; the error is
                    // recorded like a gate's, and TR keeps its earlier value.
                    this.TR = Double.Parse(ratio, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    if (firstEx == null)
                    {
                        firstEx = ex;
                    }
                }


            }
            catch (CalibrationBoxException ex)
            {
                CalboxXmlDoc = null;
                throw ex;
            }
            catch (Exception ex)
            {
                // Malformed XML lands here and becomes the error reported below.
                if (firstEx == null)
                {
                    firstEx = ex;
                }
            }

            // Any recorded error clears the cache so the next Load reads again, yet gates parsed
            // before the error keep their new values.
            if (firstEx != null)
            {
                CalboxXmlDoc = null;
                throw new Exception("Failed to read data from calibration box.", firstEx);
            }
        }

        /// <summary>
        /// Saves the data to the Calbox.
        /// </summary>
        /// <returns>True is data was written successfully.</returns>
        public override bool Save()
        {
            CheckDevice();

            // A cached document is reused, so elements other than Resistance and the TR element
            // are written back unchanged.
            if (CalboxXmlDoc == null)
            {
                try
                {
                    string bufferRead = Instr.Xvu.ReadCalibration();
                    MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(bufferRead));
                    CalboxXmlDoc = new XmlDocument();
                    CalboxXmlDoc.Load(mem);
                }
                catch (InvalidDataException)
                {
                    // A device without calibration data gives an empty document, which is then
                    // rebuilt from scratch below; other read failures are thrown.
                    CalboxXmlDoc = new XmlDocument();
                }
            }

            // A root with another name is dropped with everything under it, and the empty document
            // then gets a fresh CalibrationBox root below.
            if (CalboxXmlDoc.DocumentElement != null && CalboxXmlDoc.DocumentElement.Name != RootName)
            {
                CalboxXmlDoc.RemoveAll();
            }

            if (CalboxXmlDoc.DocumentElement == null)
            {
                CalboxXmlDoc.AppendChild(CalboxXmlDoc.CreateElement(RootName));
            }

            //Update the resistances list.
            XmlNode resistance = CalboxXmlDoc.DocumentElement.SelectSingleNode("Resistance");
            // Resistance is replaced whole, so the written entries match GateList exactly, without
            // stale ones.
            if (resistance != null)
            {
                resistance.ParentNode.RemoveChild(resistance);
            }
            resistance = CalboxXmlDoc.DocumentElement.AppendChild(
                CalboxXmlDoc.CreateElement("Resistance"));

            foreach (CalboxGate gate in GateList)
            {
                XmlElement xgate = CalboxXmlDoc.CreateElement(gate.Name);

                XmlElement xnominal = CalboxXmlDoc.CreateElement("Nominal");
                // Invariant culture writes a point as the decimal separator, as Load's parse
                // expects.
                xnominal.InnerText = gate.NominalValue.ToString(CultureInfo.InvariantCulture);
                xgate.AppendChild(xnominal);

                XmlElement xreal = CalboxXmlDoc.CreateElement("Real");
                xreal.InnerXml = gate.Value.ToString(CultureInfo.InvariantCulture);
                xgate.AppendChild(xreal);

                resistance.AppendChild(xgate);
            }
            XmlNode transformer = CalboxXmlDoc.DocumentElement.SelectSingleNode("Transformer");

            // An existing Transformer is kept with its other children; only its TR child is
            // replaced.
            if (transformer == null)
            {
                transformer = CalboxXmlDoc.DocumentElement.AppendChild(CalboxXmlDoc.CreateElement("Transformer"));
            }

                // Add TR
                if (TR.HasValue)
                {
                    // Reached only when TR has a value; otherwise any TR already in the document
                    // is written back as it was.
                    XmlNode tr = transformer.SelectSingleNode("TR");
                    if (tr != null)
                    {
                        tr.ParentNode.RemoveChild(tr);
                    }

                    XmlElement elem;
                    elem = CalboxXmlDoc.CreateElement("TR");
                    if (TR.HasValue)
                    {
                        elem.InnerText = TR.Value.ToString(CultureInfo.InvariantCulture);
                    }

                    transformer.AppendChild(elem);
                }

                // The whole document is sent, and true is returned whenever this call returns
                // without throwing.
                Instr.Xvu.WriteCalibration(CalboxXmlDoc);
            
            return true;
        }

        private void CheckDevice()
        {
            // The configuration is queried on every call, so Load and Save stop before any read or
            // write when the device is not a Delta calibration box.
            Xvu.XvuConfig config = Instr.Xvu.GetConfig();
            if (config != Xvu.XvuConfig.DeltaCalbox)
            {
                throw new UnknownCalboxException("Device connected is not a calibration box.");
            }
        }
    }
}
