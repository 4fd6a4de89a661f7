/*
 * Drives an IDAX300 instrument, exposing its Vax module named "vax" through the Xvu property. Open
 * keeps the port only when the version reply names IDAX300, treating a NAK as success, and
 * WaitOnline drains stale bytes with a 5 s timeout before calling Reset. The serial number comes
 * from the XML document, port names come from the FTDI list, and both AmxUpdate overloads throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using MixCommon;

namespace MixHardware
{
    namespace Idax300
    {
        public class Idax300Instrument : IdaxPlatform
        {
            private Vax vax;

            public override String Name { get { return "IDAX300"; } }

            public Idax300Instrument(String portName, IConsole console = null)
                : base(portName, console)
            {
                // The Vax is returned as this instrument's Xvu, so it must be a kind of Xvu.
                vax = new Vax(this, "vax");
            }
            
            public override Boolean Open()
            {
                if (!base.Open()) return false;
                try
                {
                    InstrumentEnum instrument;
                    // A NAK reply is treated as success by the catch below; only a reply naming
                    // another model closes the port.
                    GetVersion(out instrument);
                    if (instrument != InstrumentEnum.Idax300)
                    {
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
                Int32 oldTimeout = serialPort.ReadTimeout;
                // At 5000 ms, the drain loop needs five silent seconds before the reset is sent,
                // longer than the other models.
                serialPort.ReadTimeout = 5000;

                // Flush until timeout to clear out any previous requests
                try
                {
                    byte b;
                    while (true)
                    {
                        b = (byte)serialPort.ReadByte();
                        if (console != null) console.Log(b);
                    }
                }
                catch (Exception) { }

                // A false result from Reset becomes an IdaxTimeoutException once the timeout is
                // restored.
                bool success = Reset();

                serialPort.ReadTimeout = oldTimeout;
                if (!success)
                    throw new IdaxTimeoutException();
            }
            protected override void ReadXmlSerial(XmlDocument doc)
            {
                // When the System/SerialNr value is missing, SerialNumber is left unchanged.
                XmlNode serialNumber = doc.DocumentElement.SelectSingleNode("N[@n='System']/V[@n='SerialNr']");
                if (serialNumber != null) SerialNumber = serialNumber.InnerText;
            }


            public override Xvu Xvu { get { return vax; } }

            /// <summary>
            /// This model has no AMX module.
            /// </summary>
            public override String AmxUpdate(String fileName, BackgroundWorker backgroundWorker)
            {
                throw new NotSupportedException();
            }

            public override String AmxUpdate(Stream stream, BackgroundWorker backgroundWorker)
            {
                throw new NotSupportedException();
            }

            public override List<string> GetSerialPorts()
            {
                var portList = new List<String>();
                GetFtdiPortNames(ref portList);

                return portList;
            }
        }
    }
}
