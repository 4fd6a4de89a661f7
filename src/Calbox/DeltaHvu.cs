/*
 * Reads and writes only the transformer ratio of a high voltage unit, reusing the TR property and
 * CalboxXmlDoc cache inherited from DeltaCalbox. Load and Save follow the same steps as the base
 * versions but expect a root named Calibration and check for the DeltaHvu configuration through
 * their own CheckDevice. The static resistor gates are neither read nor written here.
 */
using System;
using System.Linq;
using System.Text;
using MixHardware.Delta;
using Xvu = MixHardware.Xvu;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Globalization;

namespace MixHardware.Calbox
{
    public class DeltaHvu : DeltaCalbox
    {
        /// <summary>
        /// Gets the Name of the calibration box.
        /// </summary>
        /// <value>The Name of the calibration box.</value>
        public override string Name
        {
            get { return "HVU"; }
        }

        /// <summary>
        /// Gets the Long Name of the calibration box.
        /// </summary>
        /// <value>The Long Name of the calibration box.</value>
        public override string LongName
        {
            get { return "High Voltage Unit"; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeltaHvu"/> class.
        /// </summary>
        /// <param name="instr">The instr.</param>
        public DeltaHvu(DeltaInstrument instr)
            : base(instr)
        {
            // Intentionally left blank.
        }

        /// <summary>
        /// Populates the transformer ratio with the proper calibration value.
        /// </summary>
        public override void Load()
        {
            // Runs before the cache test, so a cached Load still fails when the unit is no longer
            // the connected device.
            CheckDevice();

            if (CalboxXmlDoc != null)
                return;

            Exception firstEx = null;

            // A failed read propagates unwrapped, as in DeltaCalbox.
            string bufferRead = Instr.Xvu.ReadCalibration();

            try
            {
                // Parsed twice: the XmlDocument is cached for Save, the XPathDocument answers the
                // TR query.
                MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(bufferRead));
                CalboxXmlDoc = new XmlDocument();
                CalboxXmlDoc.Load(mem);

                mem = new MemoryStream(Encoding.UTF8.GetBytes(bufferRead));
                XPathDocument doc = new XPathDocument(mem);
                XPathNavigator nav = doc.CreateNavigator();

                XmlElement root = CalboxXmlDoc.DocumentElement;
                // DeltaHvuException derives from CalibrationBoxException, so the first catch
                // clears the cache and rethrows it with its fixed message.
                if (root.Name != "Calibration")
                {
                    throw new DeltaHvuException();
                }

                try
                {
                    // A missing TR node or unparsable text is recorded, leaving TR unchanged, and
                    // turns into the wrapped exception below.
                    string ratio = nav.SelectSingleNode("//Transformer/TR").Value;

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
                if (firstEx == null)
                {
                    firstEx = ex;
                }
            }

            // Any recorded error clears the cache, so the next Load reads the unit again.
            if (firstEx != null)
            {
                CalboxXmlDoc = null;
                throw new Exception("Failed to read calibration data from High Voltage unit.", firstEx);
            }
        }

        /// <summary>
        /// Saves the data to the Calbox.
        /// </summary>
        /// <returns>True is data was written successfully.</returns>
        public override bool Save()
        {
            CheckDevice();

            // The cached document is reused, so everything in it except Transformer/TR is written
            // back unchanged.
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
                    // A unit without calibration data gives an empty document, as in DeltaCalbox.
                    CalboxXmlDoc = new XmlDocument();
                }
            }


            // Unlike DeltaCalbox, an existing root of any name is kept and the Transformer is
            // added under it.
            if (CalboxXmlDoc.DocumentElement == null )
            {
                CalboxXmlDoc.AppendChild(CalboxXmlDoc.CreateElement("Calibration"));
            }
            XmlNode transformer = CalboxXmlDoc.DocumentElement.SelectSingleNode("Transformer");

            if (transformer == null)
            {
                transformer = CalboxXmlDoc.DocumentElement.AppendChild(CalboxXmlDoc.CreateElement("Transformer"));
            }

            // Add TR
            XmlNode tr = transformer.SelectSingleNode("TR");
            // The old TR is always removed; with TR null an empty TR element is written, which a
            // later Load fails to parse.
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


            // The whole document is sent, and true is returned whenever this call returns without
            // throwing.
            Instr.Xvu.WriteCalibration(CalboxXmlDoc);

            return true;
        }

        private void CheckDevice()
        {
            Xvu.XvuConfig config = Instr.Xvu.GetConfig();
            // Only the DeltaHvu configuration passes, so a box reporting the DeltaCalbox
            // configuration is rejected here.
            if (config != Xvu.XvuConfig.DeltaHvu)
            {
                throw new UnknownCalboxException("Device connected is not a High Voltage Unit.");
            }
        }
    }
}
