/*
 * Drives a Delta instrument over the base platform's serial link, holding one Amx module named
 * "amx" and one Xvu named "crb". Open runs under a lock and keeps the port only when the version
 * reply names Delta; WaitOnline drains stale input and then resets. Interlock and inverter status
 * come from text replies scanned for keywords, and a trip is turned into an exception. Control box
 * serial access first checks that the device config version is at least 2.0.517, and saving the
 * default XML covers both the platform and the Xvu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using MixCommon;

namespace MixHardware
{
    namespace Delta
    {
        public class DeltaInstrument : IdaxPlatform
        {
            /// <summary>
            /// The oldest device config version that allows the control box serial commands; an
            /// older or missing version makes Test throw IdaxIncompatibleException.
            /// </summary>
            private static Version MinDeviceConfigVersion = new Version(2, 0, 517);

            private const String DefaultControlXmlFile = "DeltaControl.xml";
            private Xvu xvu;
            private Amx amx;

            public override String Name { get { return "Delta"; } }

            public DeltaInstrument(String portName, IConsole console = null)
                : base(portName, console)
            {
                this.amx = new Amx(this, "amx");
                this.xvu = new Xvu(this, "crb");
            }

            public override Xvu Xvu
            {
                get { return this.xvu; }
            }

            public Amx Amx
            {
                get { return this.amx; }
            }

            public override Boolean Open()
            {
                // Unlike the CDAX605 and IDAX300 classes, a NAK from GetVersion is not caught
                // here, so it escapes Open; the lock is released either way.
                lock (openLock)
                {
                    if (!base.Open()) return false;
                    InstrumentEnum instrument;
                    GetVersion(out instrument);
                    if (instrument != InstrumentEnum.Delta)
                    {
                        // The port is dropped when the reply names another model, and an
                        // InvalidOperationException from Close is ignored.
                        try { serialPort.Close(); serialPort = null; }
                        catch (InvalidOperationException) { }
                        return false;
                    }
                    return true;
                }
            }

            public Boolean HasInterlock(out Boolean btn0, out Boolean btn1, out Boolean beacon)
            {
                List<String> lines;
                SendRequest("#amx.status?", out lines);
                var interlocked = false;
                btn0 = false;
                btn1 = false;
                beacon = false;
                foreach (var line in lines)
                {
                    // Each reply line is trimmed and lower-cased before exact matching, so
                    // "Interlock_Btn0 " sets btn0, while partial or unknown lines are ignored.
                    var s = line.Trim().ToLower();
                    // The interlock flag is checked apart from the chain below; for example, the
                    // lines "interlock" and "interlock_beacon" return true with beacon set.
                    if (s == "interlock")
                        interlocked = true;
                    if (s == "interlock_btn0")
                        btn0 = true;
                    else if (s == "interlock_btn1")
                        btn1 = true;
                    else if (s == "interlock_beacon")
                        beacon = true;
                }
                return interlocked;
            }

            public override void WaitOnline()
            {
                Int32 oldTimeout = serialPort.ReadTimeout;
                // At 1000 ms, the drain loop ends after one second without input.
                serialPort.ReadTimeout = 1000;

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

                bool success = Reset();

                serialPort.ReadTimeout = oldTimeout;
                if (!success)
                    throw new IdaxTimeoutException();
            }

            public void CheckInvTrip()
            {
                String ret;
                SendRequest("#dsp.invstatus?", out ret);

                var trip = false;
                var intlck = false;
                // The case-sensitive search needs the trailing space and matches anywhere in the
                // reply: "trip interlock ok" raises DeltaInterlockException, "trip ok" raises
                // DeltaTrippedException, and "interlock ok" raises nothing.
                if (ret.IndexOf("trip ") != -1) trip = true;
                if (ret.IndexOf("interlock ") != -1) intlck = true;

                if (trip)
                {
                    if (intlck) throw new DeltaInterlockException();
                    throw new DeltaTrippedException();
                }
            }

            protected override void MergeDefaultControlXml(ref XmlDocument doc, bool overwrite)
            {
                // The default file name is fixed to DeltaControl.xml; the overwrite flag is passed
                // on to MergeDefaultXml.
                MergeDefaultXml(DefaultControlXmlFile, ref doc, overwrite);
            }

            public String GetControlSerialString()
            {
                // The serial comes from GetControlBoxSerial, so the same version check, and its
                // exception on an older device config, applies here.
                return String.Format(Properties.Resources.SerialNumber, Properties.Resources.SerialControlBox, GetControlBoxSerial());
            }

            public override void SaveDefaultXml()
            {
                // The base defaults are saved before the Xvu's.
                base.SaveDefaultXml();
                xvu.SaveDefaultXml();
            }

            public String GetControlBoxSerial()
            {
                // The check sends a version query on every call, before the serial request.
                IdaxIncompatibleException.Test(MinDeviceConfigVersion, this);
                String serial;
                SendRequest("#sys.getserial?", out serial);
                return serial;
            }

            public void SetControlBoxSerial(String serial)
            {
                IdaxIncompatibleException.Test(MinDeviceConfigVersion, this);
                SendRequest("#sys.setserial=" + serial);
            }

            public override String AmxUpdate(String fileName, BackgroundWorker backgroundWorker)
            {
                // Unlike the CDAX605, the Amx result string is returned to the caller.
                return amx.Update(fileName, backgroundWorker);
            }

            public override String AmxUpdate(Stream stream, BackgroundWorker backgroundWorker)
            {
                return amx.Update(stream, backgroundWorker);
            }

            public override List<string> GetSerialPorts()
            {
                var portList = new List<String>();
                // Only port names found by GetSilabsPortNames are listed for this model.
                GetSilabsPortNames(ref portList);

                return portList;
            }
        }
    }
}
