/*
 * Drives a CDAX605 instrument over the serial link opened by the IdaxPlatform base, holding two
 * Amx modules named "amx" and "amx2". Open keeps the port only when the version reply names this
 * model, and WaitOnline drains stale bytes before Reset sends a stop command followed by the base
 * reset. AmxUpdate passes the same file or stream to both Amx modules in turn. The timestamp and
 * serial number are read from or written to the instrument's XML document, and short text requests
 * probe liveness and read or write the control box serial.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using MixCommon;
using System.IO;
using System.Globalization;

namespace MixHardware
{
    namespace Cdax605
    {
        public class Cdax605Instrument : IdaxPlatform
        {
            public override string Name { get { return "CDAX605"; } }
            public Cdax605Instrument(String portName, IConsole console = null) 
                : base(portName, console) 
            {
                // Each module is given this instrument and its own name.
                this.Amx = new Amx(this, "amx");
                this.Amx2 = new Amx(this, "amx2");
            }

            private Amx Amx { get; set; }
            private Amx Amx2 { get; set; }

            public override Boolean Open()
            {
                // When the base cannot open the port, no version query is attempted.
                if (!base.Open()) return false;
                try
                {
                    InstrumentEnum instrument;
                    // A NAK reply to the version query is caught below and still counts as a
                    // successful open, so only a reply naming another model rejects the port.
                    GetVersion(out instrument);
                    if (instrument != InstrumentEnum.Cdax605)
                    {
                        // Closing and nulling the port leaves this object without a connection to
                        // the wrong model; an InvalidOperationException from Close is ignored.
                        try { serialPort.Close(); serialPort = null; }
                        catch (InvalidOperationException) { }
                        return false;
                    }
                    return true;
                }
                catch (IdaxNakException) { return true; }
            }

            public override void WaitOnline()
            {
                // The saved timeout is put back once Reset returns; the 2000 ms value sets how
                // long the line must stay silent before the drain loop ends.
                Int32 oldTimeout = serialPort.ReadTimeout;
                serialPort.ReadTimeout = 2000;

                // Flush until timeout to clear out any previous requests
                try
                {
                    byte b;
                    // The loop ends only when ReadByte throws, normally after 2 s with no byte;
                    // any exception ends it, and each byte read is logged when a console is set.
                    while (true)
                    {
                        b = (byte)serialPort.ReadByte();
                        if (console != null) console.Log(b);
                    }
                }
                catch (Exception) { }

                // A false result from Reset becomes an IdaxTimeoutException after the timeout is
                // restored.
                bool success = Reset();

                serialPort.ReadTimeout = oldTimeout;
                if (!success)
                    throw new IdaxTimeoutException();
            }

            protected override void ReadXmlSerial(XmlDocument doc)
            {
                // Only the V node named SerialNr under the N node named System is read; when it is
                // absent, SerialNumber keeps its previous value.
                XmlNode serialNumber = doc.DocumentElement.SelectSingleNode("N[@n='System']/V[@n='SerialNr']");
                if (serialNumber != null) SerialNumber = serialNumber.InnerText;
            }

            /// <summary>
            /// This model exposes no Xvu, so callers receive null here.
            /// </summary>
            public override Xvu Xvu { get { return null; } }

            public override List<string> GetSerialPorts()
            {
                var portList = new List<String>();
                // Only FTDI port names are listed for this model.
                GetFtdiPortNames(ref portList);

                return portList;
            }

            public override bool Reset()
            {
                // we do not know whether the instrument is online - thus the stop command could time out
                SendRequest("#cdax605.stop", 10000);
                return base.Reset();
            }

            protected override void SaveDate(XmlDocument doc, DateTime date)
            {
                // TimeStamp is looked up as a direct child of the root and created there when
                // missing.
                XmlNode timeStamp = doc.DocumentElement.SelectSingleNode("TimeStamp");
                if (timeStamp == null)
                {
                    // TimeStamp element does not exist in the XML
                    XmlElement elem = doc.CreateElement("TimeStamp");
                    timeStamp = doc.DocumentElement.AppendChild(elem);
                }

                // The existing Date child is removed and a new one appended, so repeated saves
                // replace the value instead of adding another Date.
                XmlNode dateNode = timeStamp.SelectSingleNode("Date");
                if (dateNode != null) timeStamp.RemoveChild(dateNode);
                XmlElement elemDate = doc.CreateElement("Date");
                // The custom pattern yields a four-digit year, two-digit month and two-digit day
                // joined by hyphens, formatted with the current culture.
                elemDate.InnerText = date.ToString("yyyy-MM-dd");
                timeStamp.AppendChild(elemDate);

                XmlNode timeNode = timeStamp.SelectSingleNode("Time");
                if (timeNode != null) timeStamp.RemoveChild(timeNode);
                XmlElement elemTime = doc.CreateElement("Time");
                // "T" with the invariant culture gives the HH:mm:ss long time pattern regardless
                // of the machine's locale.
                elemTime.InnerText = date.ToString("T", CultureInfo.InvariantCulture);
                timeStamp.AppendChild(elemTime);
            }

            public bool IsAlive()
            {
                try
                {
                    // Any exception from the request, including no reply within the 100 ms given,
                    // is reported as offline instead of being passed on.
                    SendRequest("#idn?", 100);
                }
                catch (Exception)
                {
                    // remote service did not respond
                    return false;
                }
                // device is online
                return true;
            }

            public String GetControlBoxSerial()
            {
                String serial;
                SendRequest("#sys.getserial?", out serial);
                return serial;
            }

            public void SetControlBoxSerial(String serial)
            {
                // The serial is appended to the command text unchanged.
                SendRequest("#sys.setserial=" + serial);
            }

            public override String AmxUpdate(String fileName, BackgroundWorker backgroundWorker)
            {
                // The file goes to amx first and then amx2, so an exception from the first leaves
                // the second unchanged; whatever Update returns is dropped and the empty string is
                // returned.
                this.Amx.Update(fileName, backgroundWorker);
                this.Amx2.Update(fileName, backgroundWorker);
                return String.Empty;
            }

            public override String AmxUpdate(Stream stream, BackgroundWorker backgroundWorker)
            {
                // Both updates are given the same Stream object, and its position after the first
                // update is not reset here.
                this.Amx.Update(stream, backgroundWorker);
                this.Amx2.Update(stream, backgroundWorker);
                return String.Empty;
            }
        }
    }
}
