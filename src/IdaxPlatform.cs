/*
 * Drives an instrument over a serial line with a text protocol: each request line is answered by
 * data lines that end in an #ACK or #NAK tag. The SendRequest overloads and SendCommand carry out
 * that exchange under one lock. Version, flash file, ee data, network, flag and measurement calls
 * are all built on SendRequest. Open configures the port, waits for the unit and probes which
 * devices answer. Flash files travel as base64 text and are checked against an MD5 the unit
 * reports, with the calibration XML kept in file 0 and re-read after each write. The bootloader
 * methods skip the ack protocol: they stream S-record lines and watch the console output for fixed
 * marker lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using Microsoft.Win32;
using MixCommon;
using System.Threading;
using System.IO.Ports;

namespace MixHardware
{
    /**
     * IDAX POSIX 3 is an ARM device with linux.
     * It supports upto 4 channels and is connected using a serial port.
     * To download a linux image, there is also a 
     * bootloader mode which uses the same serial port as linux.
     */
    public abstract class IdaxPlatform : SerialDevice
    {
        /// <summary>
        /// Channel count; DspOverload sizes its reply array from it and DspMeas multiplies its
        /// request timeout by it.
        /// </summary>
        public const int Channels = 4;
        public const int DeltaChannels = 4;

        /// <summary>
        /// Static, so every instance shares it and only one port at a time is being opened and set
        /// up.
        /// </summary>
        protected static object openLock = new object();

        /// <summary>
        /// Reply tags that end a request; the unit puts them at the start of a line, or after data
        /// on the same line.
        /// </summary>
        private const string AckReply = "#ACK";
        private const string NakReply = "#NAK";

        /// <summary>
        /// Highest flash file index; the bulk read and write loops cover 0 through this value
        /// inclusive.
        /// </summary>
        private const int LastFlashIndex = 4;

        /// <summary>
        /// Set by CancelWait to stop a WaitForLine loop; WaitForLine clears it when it starts, so
        /// only a wait already running can be cancelled.
        /// </summary>
        private bool cancelWait;
        /// <summary>
        /// Filled by ProbeDevices; null until a probe has run.
        /// </summary>
        private List<Device> devices;

        /// <summary>
        /// Set only by Reset; DspMeas compares it to choose the measurement command prefix.
        /// </summary>
        private Version VersionCache { get; set; }
        public XmlDocument CalibrationDoc { get; private set; }
        public DateTime CalibrateDate { get; private set; }
        public string SerialNumber { get; protected set; }

        /// <summary>
        /// Held for each whole request and reply exchange, so lines written and read by one caller
        /// are not interleaved with another's.
        /// </summary>
        private object writeLock = new object();
        /// <summary>
        /// Called by Open after the port is opened and before devices are probed.
        /// </summary>
        abstract public void WaitOnline();

        abstract public Xvu Xvu { get; }
        abstract public string AmxUpdate(string fileName, BackgroundWorker backgroundWorker);
        abstract public string AmxUpdate(Stream stream, BackgroundWorker backgroundWorker);

        public IdaxPlatform(string portName, IConsole console)
            : base(portName, console)
        {
        }

        /// <summary>
        /// Send a command, and wait for an acknowledgement
        /// To send a request use SendRequest.
        /// </summary>
        /// <param name="command"></param>
        public void SendCommand(string command)
        {
            string line;

            // Unlike SendRequest, an ack is recognised only at the start of a line, and nothing
            // that was read is returned.
            lock (writeLock)
            {
                WriteLine(command);
                do
                {
                    // Lines before the ack, including any data, are read and dropped; a nak is
                    // thrown as in SendRequest.
                    line = ReadLine();
                    if (line.IndexOf(NakReply) == 0)
                    {
                        // Bytes still waiting are dropped before throwing, so the next request
                        // starts with an empty input buffer.
                        DiscardReadBuffer();
                        IdaxNakException.Throw(command, line.Substring(NakReply.Length).Trim());
                    }
                } while (line.IndexOf(AckReply) != 0);
            }
        }

        /// <summary>
        /// Send a request for data, and discard any reply
        /// </summary>
        /// <param name="request"></param>
        public void SendRequest(string request)
        {
            List<string> reply;
            // Delegates to the list overload, so ack and nak parsing and timeout handling are the
            // same; the reply lines are dropped.
            SendRequest(request, out reply);
        }

        /// <summary>
        /// Only the read timeout, in milliseconds, is changed for this call, through the string
        /// overload below.
        /// </summary>
        public void SendRequest(string request, int timeout)
        {
            string reply;
            SendRequest(request, out reply, timeout);
        }

        /// <summary>
        /// Send a request for data, return the first line of the reply
        /// </summary>
        /// <param name="request"></param>
        /// <param name="reply"></param>
        public void SendRequest(string request, out string reply)
        {
            // Stays empty when the unit acks without any data lines.
            reply = string.Empty;
            List<string> lines;
            SendRequest(request, out lines);
            if (lines != null && lines.Count > 0)
            {
                reply = lines[0];
            }
        }

        public void SendRequest(string request, out string reply, int timeout)
        {
            // The port timeout is shared by every request, so the old value is put back
            // afterwards, also when the request throws.
            int oldtimeout = serialPort.ReadTimeout;
            serialPort.ReadTimeout = timeout;
            try
            {
                SendRequest(request, out reply);
            }
            finally
            {
                serialPort.ReadTimeout = oldtimeout;
            }
        }

        /// <summary>
        /// Sets both read and write timeouts, in milliseconds, for this exchange and restores them
        /// whether it succeeds or throws.
        /// </summary>
        public void SendRequest(string request, out List<string> reply, int timeout)
        {
            int read_timeout = serialPort.ReadTimeout;
            int write_timeout = serialPort.WriteTimeout;
            serialPort.ReadTimeout = timeout;
            serialPort.WriteTimeout = timeout;
            try
            {
                SendRequest(request, out reply);
            }
            finally
            {
                serialPort.ReadTimeout = read_timeout;
                serialPort.WriteTimeout = write_timeout;
            }
        }

        /// <summary>
        /// Send a request for data, returns total reply
        /// </summary>
        /// <param name="request"></param>
        /// <param name="reply"></param>
        public void SendRequest(string request, out List<string> reply)
        {
            List<string> lines;
            string line;

            // The lock is held from writing the request until the ack, nak or timeout, so the
            // whole exchange is atomic with respect to other calls on this object.
            lock (writeLock)
            {
                reply = new List<string>();
                lines = new List<string>();
                try
                {
                    WriteLine(request);
                    while (true)
                    {
                        line = ReadLine();
                        // One ReadLine may hold several CR-separated lines; empty pieces are
                        // dropped, so a blank line never reaches the reply.
                        string[] cr_lines = line.Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string cr_line in cr_lines)
                        {
                            bool isAck = false;
                            bool isNak = false;
                            // A position greater than 0 means data comes before the tag on the
                            // same line, as in "42#ACK"; a tag at position 0 is handled further
                            // down.
                            if (cr_line.IndexOf(AckReply) > 0)
                            {
                                isAck = true;
                            }
                            else if (cr_line.IndexOf(NakReply) > 0)
                            {
                                isNak = true;
                            }
                            if (isAck || isNak)
                            {
                                // Splitting on both tags keeps the text before the tag: "42#ACK"
                                // yields "42", which is added as the last data line.
                                string[] acknak = cr_line.Split(new string[] { AckReply, NakReply }, StringSplitOptions.RemoveEmptyEntries);
                                lines.Add(acknak[0]);
                            }
                            // An ack ends the exchange; any CR pieces after it in the same read
                            // and any bytes already buffered are thrown away. Example: the reads
                            // "1.5" and then "2.0#ACK" return ["1.5", "2.0"].
                            if (isAck || cr_line.IndexOf(AckReply) == 0)
                            {
                                reply = lines;
                                DiscardReadBuffer();
                                return;
                            }
                            // A nak ends the exchange by throwing; IdaxNakException is not caught
                            // by the timeout handler below, so it reaches the caller unchanged.
                            if (isNak || cr_line.IndexOf(NakReply) == 0)
                            {
                                DiscardReadBuffer();
                                // The error text follows the nak tag, wherever it sits in the
                                // line.
                                string error = cr_line.Substring(cr_line.IndexOf(NakReply) + NakReply.Length).Trim();
                                IdaxNakException.Throw(request, error);
                            }
                            else
                            {
                                // Any other piece is a data line.
                                lines.Add(cr_line);
                            }
                        }
                    }
                }
                catch (TimeoutException e)
                {
                    // A read or write timeout is logged with the request text and turned into a
                    // NonFatalException that carries the port's message.
                    String timeoutError = request + " caused timeout";
                    if (console != null)
                        console.Log(timeoutError);
                    throw new NonFatalException(e.Message);
                }
            }
        }

        /// <summary>
        /// Reads and drops only bytes already received; data that arrives after the loop ends stays
        /// in the port.
        /// </summary>
        private void DiscardReadBuffer()
        {
            while (serialPort.BytesToRead > 0)
                serialPort.ReadByte();
        }

        /// <summary>
        /// Blocks with no time limit until the unit prints the marker line, unless CancelWait is
        /// called from another thread.
        /// </summary>
        public void WaitForRestart()
        {
            WaitForLine("FE readdatabytes...", 0);
        }

        public void BootloaderSRecord(string fileName, SRecType srecType, BackgroundWorker worker)
        {
            // The stream overload closes the FileStream opened here.
            BootloaderSRecord(new FileStream(fileName, FileMode.Open), srecType, worker);
        }

        /// <summary>
        /// Writes one mode byte, waits for the prompt line, streams the S-record text line by line
        /// and then waits for two completion lines.
        /// </summary>
        public void BootloaderSRecord(Stream stream, SRecType srecType, BackgroundWorker worker)
        {
            int oldtimeout = serialPort.WriteTimeout;
            // Each write during the transfer may take up to 500 ms; the old value is put back
            // after the transfer whether or not it succeeds.
            serialPort.WriteTimeout = 500;
            bool success = false;

            try
            {
                // The single byte written selects the transfer mode; only Fpga differs from the
                // other SRecType values.
                if (srecType == SRecType.Fpga)
                {
                    serialPort.Write(new byte[] { 0x71 }, 0, 1);
                }
                else
                {
                    serialPort.Write(new byte[] { 0x1b }, 0, 1);
                }

                // Allows up to 20 seconds for the prompt; if it does not appear, WaitForLine
                // throws, and the transfer ends in the IOException below.
                WaitForLine("Start sending S-record file...", 20);

                var sr = new StreamReader(stream);

                while (sr.Peek() >= 0)
                {
                    string line = sr.ReadLine();
                    serialPort.WriteLine(line);
                    // Progress is in tenths of a percent of the stream read so far: position 512
                    // of 2048 bytes reports 250, and 1000 is reported only once both completion
                    // lines are seen.
                    int percent = (int)(((double)stream.Position / (double)stream.Length) * 1000.0);
                    worker.ReportProgress(percent);
                }

                // Console output received during the transfer is dropped, so the waits below match
                // only lines that arrive afterwards.
                serialPort.DiscardInBuffer();

                // Verification and the final marker line each get up to 120 seconds.
                WaitForLine("FE verify done", 120);
                WaitForLine("FE readdatabytes done", 120);

                worker.ReportProgress(1000);
                success = true;
            }
            catch (Exception)
            {
            }

            // Any failure, including a timeout or a cancelled wait, is swallowed above; the stream
            // is closed and the timeout restored before a bare IOException reports it.
            stream.Close();
            serialPort.WriteTimeout = oldtimeout;

            if (!success)
                throw new IOException();
        }

        /// <summary>
        /// timeout is in seconds; 0 means wait with no limit, done as repeated one-second reads.
        /// </summary>
        private void WaitForLine(string line, int timeout)
        {
            bool forever = false;
            int oldtimeout = serialPort.ReadTimeout;
            if (timeout == 0)
            {
                timeout = 1;
                forever = true;
            }
            serialPort.ReadTimeout = timeout * 1000;
            cancelWait = false;
            bool found = false;

            // cancelWait is checked between reads, so a cancel takes effect only after the current
            // read returns or times out.
            while (!cancelWait)
            {
                try
                {
                    // Each line is trimmed and logged, and the trimmed text must equal the wanted
                    // line exactly.
                    string console_line = serialPort.ReadLine().Trim();
                    if (console != null)
                        console.Log(console_line);
                    if (console_line == line)
                    {
                        found = true;
                        break;
                    };
                }
                catch (TimeoutException)
                {
                    // loop forever if timeout was 0
                    if (!forever)
                        break;
                }
                catch (Exception)
                {
                    // Any other error, such as a closed port, ends the wait as not found.
                    break;
                }
            }

            // The read timeout is restored before throwing, so a failed wait leaves the port
            // timeout as it was.
            serialPort.ReadTimeout = oldtimeout;

            if (!found)
                throw new IdaxTimeoutException();
        }

        public void CancelWait()
        {
            cancelWait = true;
        }

        /// <summary>
        /// Returns false, logs the reason and drops the port when configuring, opening, WaitOnline
        /// or ProbeDevices throws; a nak during probing is not such a failure, but a probe timeout
        /// is.
        /// </summary>
        public override bool Open()
        {
            lock (openLock)
            {
                try
                {
                    // 921600 baud, no parity, 8 data bits and one stop bit, with RTS/CTS handshake
                    // and a 2 s read timeout used by the protocol reads.
                    serialPort = new AsyncSerialPort(PortName,
                        921600, Parity.None, 8, StopBits.One);
                    serialPort.RtsEnable = true;
                    serialPort.DtrEnable = true;
                    serialPort.Handshake = Handshake.RequestToSend;
                    serialPort.ReadTimeout = 2000;

                    serialPort.Open();
                    WaitOnline();
                    ProbeDevices();

                    return true;
                }
                catch (Exception e)
                {
                    if (console != null)
                        console.Log(PortName + " failed: " + e.Message);
                }

                // if we are here, the serialPort is no good
                if (serialPort != null)
                {
                    // serialPort is cleared only if Close succeeds; an InvalidOperationException
                    // from Close leaves the field set.
                    try
                    {
                        serialPort.Close();
                        serialPort = null;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            return false;
        }

        public Version GetVersion()
        {
            InstrumentEnum config;
            return GetVersion(out config);
        }

        /// <summary>
        /// Maps the configuration name from the identity reply, ignoring case, to an
        /// InstrumentEnum; an unknown or empty name gives None, and an unreadable version gives
        /// 0.0.
        /// </summary>
        public Version GetVersion(out InstrumentEnum config)
        {
            Version version;
            string configString, tag, buildConfig;
            GetVersion(out version, out configString, out tag, out buildConfig);

            if (configString.ToLower() == "delta4")
            {
                config = InstrumentEnum.Delta;
            }
            else if (configString.ToLower() == "idax3")
            {
                config = InstrumentEnum.Idax300;
            }
            else if (configString.ToLower() == "cdax605")
            {
                config = InstrumentEnum.Cdax605;
            }
            else
            {
                config = InstrumentEnum.None;
            }

            if (version == null)
                return new Version();

            return version;
        }

        /// <summary>
        /// Never throws: every out value starts empty or null, and an error other than a nak leaves
        /// whatever was already assigned.
        /// </summary>
        public void GetVersion(out Version version, out string config, out string tag, out string buildConfig)
        {
            version = null;
            config = string.Empty;
            tag = string.Empty;
            buildConfig = string.Empty;
            try
            {
                string reply;
                SendRequest("#IDN?", out reply);
                // Example reply "delta4,1.2-034,rel": config "delta4", tag "1.2-034", buildConfig
                // "rel" and version 1.2.34, since the part after the dash is parsed as an integer.
                string[] project = reply.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                config = project[0];
                tag = project[1];
                // The third field is optional; a reply with fewer than two fields fails on the
                // index and leaves version null.
                if (project.Length >= 3)
                {
                    buildConfig = project[2];
                }
                string[] versionRev = project[1].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                version = new Version(versionRev[0] + "." + int.Parse(versionRev[1]));
            }
            catch (IdaxNakException)
            {
                // as a special case, the idax3 code may not accept idn?
                // so let the version be 2.0.{swbuild}
                try
                {
                    string reply;
                    SendRequest("#CIO.SWBUILD?", out reply);
                    version = new Version(2, 0, int.Parse(reply));
                    // tag and buildConfig stay empty in this fallback.
                    config = "idax3";
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always leaves CalibrationDoc with a root element named Calibration; a failed read, an
        /// empty file or XML that cannot be parsed gives a fresh document with only a declaration
        /// and that root.
        /// </summary>
        public void ReadCalibrationData()
        {
            XmlDocument doc = new XmlDocument();

            try
            {
                // File 0 holds the calibration XML; ReadFlash throws on a zero size or a checksum
                // mismatch, and the catch below handles that.
                string xmlString = ReadFlash(0);
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString));

                // its ok to throw an exception here if the file is broken
                doc.Load(stream);

                // then other exceptions for bad format will not be thrown
                XmlNode dateNode = doc.DocumentElement.SelectSingleNode("N[@n='Calibration']/V[@n='Date'] | TimeStamp/Date");
                XmlNode timeNode = doc.DocumentElement.SelectSingleNode("N[@n='Calibration']/V[@n='Time'] | TimeStamp/Time");

                // The subclass hook sees the parsed document before the date is read; the base
                // version does nothing.
                ReadXmlSerial(doc);

                // With no date node, CalibrateDate keeps its previous value, and a time node on
                // its own is ignored.
                if (dateNode != null)
                {
                    string time = string.Empty;
                    if (timeNode != null)
                        time = timeNode.InnerText;

                    try
                    {
                        // With no time node only the date and a trailing space are parsed, which
                        // gives midnight of that day.
                        CalibrateDate = DateTime.Parse(dateNode.InnerText + " " + time, CultureInfo.InvariantCulture);
                    }
                    catch (System.FormatException)
                    {
                        this.CalibrateDate = new DateTime();
                    }
                }
            }
            catch (Exception e)
            {
                if (console != null)
                    console.Log("Exception occurred: " + e.Message);
                doc = new XmlDocument();
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", null, null);
                doc.AppendChild(xmldecl);
                this.CalibrateDate = new DateTime();
            }

            string rootName = "Calibration";
            // A document whose root has another name loses that root and gets an empty Calibration
            // root in its place.
            if (doc.DocumentElement != null && doc.DocumentElement.Name != rootName)
                doc.RemoveChild(doc.DocumentElement);

            if (doc.DocumentElement == null)
            {
                XmlElement rootNode = doc.CreateElement(rootName);
                doc.AppendChild(rootNode);
            }

            this.CalibrationDoc = doc;
        }

        protected virtual void ReadXmlSerial(XmlDocument doc)
        {
        }

        /// <summary>
        /// Saves the date into the document, merges the default configuration
        /// and writes the calibration file.
        /// </summary>
        /// <exception cref="NonFatalException">contains error description</exception>
        public void WriteCalibrationData(XmlDocument doc, DateTime date)
        {
            // The date is stored before merging with overwrite false, and the result is then
            // written and re-read, which replaces CalibrationDoc.
            SaveDate(doc, date);
            MergeDefaultControlXml(ref doc, false);
            WriteXmlDoc(doc);
        }

        /// <summary>
        /// Writes the document to the calibration file and reads it back.
        /// </summary>
        /// <param name="doc">Document with Xml files to be written to calibration file</param>
        /// <exception cref="NonFatalException">contains error description</exception>
        private void WriteXmlDoc(XmlDocument doc)
        {
            // Output is indented with one space and uses CRLF line ends, and the bytes are turned
            // back into a string for WriteFlash.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = " ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;
            // A UTF-8 encoding without a BOM is set here, and the StreamWriter takes it too.
            settings.Encoding = new UTF8Encoding(false);
            MemoryStream stream = new MemoryStream();
            StreamWriter sw = new StreamWriter(stream, settings.Encoding);
            XmlWriter xw = XmlWriter.Create(sw, settings);
            // Closing the XmlWriter flushes its text into the memory stream, which has to happen
            // before ToArray.
            doc.Save(xw);
            xw.Close();

            // The re-read after writing refreshes CalibrationDoc and CalibrateDate from the unit,
            // so they reflect what file 0 now holds.
            WriteFlash(Encoding.UTF8.GetString(stream.ToArray()), 0);
            ReadCalibrationData();
        }

        /// <summary>
        /// Save the default XML configuration merged into the current calibration document.
        /// </summary>
        public virtual void SaveDefaultXml()
        {
            // CalibrationDoc is merged with overwrite set, unlike WriteCalibrationData, no date is
            // stored, and the result is written to file 0 and re-read.
            XmlDocument doc = CalibrationDoc;
            MergeDefaultControlXml(ref doc, true);
            WriteXmlDoc(doc);
        }

        /// <summary>
        /// Merge the current XML configuration with a source configuration.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="overwrite"></param>
        protected virtual void MergeDefaultControlXml(ref XmlDocument doc, bool overwrite)
        {
        }

        /// <summary>
        /// Save the provided date to a document object
        /// </summary>
        /// <param name="doc">XmlDocument object inside which to save the date</param>
        protected virtual void SaveDate(XmlDocument doc, DateTime date)
        {
            // Requires doc to have a root element; CalibrationDoc always has one after
            // ReadCalibrationData.
            XmlNode calNode = doc.DocumentElement.SelectSingleNode("N[@n='Calibration']");
            if (calNode == null)
            {
                XmlElement calElement = doc.CreateElement("N");
                calElement.SetAttribute("n", "Calibration");
                calNode = doc.DocumentElement.AppendChild(calElement);
            }

            // An existing Date or Time node is removed and a new one appended, so both end up last
            // under the Calibration node.
            XmlNode dateNode = calNode.SelectSingleNode("V[@n='Date']");
            if (dateNode != null)
                calNode.RemoveChild(dateNode);
            XmlElement dateElement = doc.CreateElement("V");
            dateElement.SetAttribute("n", "Date");
            // The date uses yyyy-MM-dd and the time the invariant long time pattern, HH:mm:ss;
            // ReadCalibrationData joins and parses them back.
            dateElement.InnerText = date.ToString("yyyy-MM-dd");
            calNode.AppendChild(dateElement);

            XmlNode timeNode = calNode.SelectSingleNode("V[@n='Time']");
            if (timeNode != null)
                calNode.RemoveChild(timeNode);
            XmlElement timeElement = doc.CreateElement("V");
            timeElement.SetAttribute("n", "Time");
            timeElement.InnerText = date.ToString("T", CultureInfo.InvariantCulture);
            calNode.AppendChild(timeElement);
        }

        /// <summary>
        /// Waits up to 10 s for the reset ack and then caches the version; an unreadable version is
        /// cached as 0.0, and only a failed reset returns false.
        /// </summary>
        public virtual bool Reset()
        {
            try
            {
                SendRequest("#RST", 10 * 1000);
                VersionCache = GetVersion();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public MeasResults DspMeas(double integrationTimeSeconds)
        {
            // Two seconds are added to the integration time: 1.5 s gives 3500 ms.
            int timeout = (int)((integrationTimeSeconds + 2) * 1000);
            return DspMeas(integrationTimeSeconds, timeout);
        }

        /// <summary>
        /// timeout is in milliseconds and is scaled below by 2 × Channels: 3500 ms becomes 28000 ms
        /// for the measurement request.
        /// </summary>
        public MeasResults DspMeas(double integrationTimeSeconds, int timeout)
        {
            string command;
            // Units at or below version 2.0.110 get the "meas" command prefix and newer ones get
            // "dsp"; VersionCache is set only by Reset.
            if (VersionCache <= new Version(2, 0, 110))
            {
                command = "meas";
            }
            else
            {
                command = "dsp";
            }

            // The integration time is sent with a period as the decimal separator whatever the
            // local culture, so 1.5 is sent as "1.5".
            SendRequest("#" + command + ".MINITIME=" + integrationTimeSeconds.ToString(CultureInfo.InvariantCulture));
            string reply;
            SendRequest("#" + command + ".meas?", out reply, timeout * 2 * Channels);
            // Only the first reply line is handed to MeasResults.
            return new MeasResults(reply);
        }

        /// <summary>
        /// List of devices connected to this idax (updated on Open)
        /// </summary>
        public List<Device> Devices
        {
            get { return devices; }
        }

        /// <summary>
        /// Each Device name is queried as "#NAME.1w?", such as "#EM0.1w?"; a nak means the device
        /// is absent, and any other error stops probing and propagates.
        /// </summary>
        public void ProbeDevices()
        {
            // The list is replaced, not appended to, so a repeated probe reflects only the latest
            // answers.
            devices = new List<Device>();

            foreach (string device_name in System.Enum.GetNames(typeof(Device)))
            {
                string request = string.Format("#{0}.1w?", device_name);
                try
                {
                    SendRequest(request);
                    devices.Add((Device)System.Enum.Parse(typeof(Device), device_name));
                }
                catch (IdaxNakException)
                {
                    // device not present then
                }
            }
        }

        /// <summary>
        /// Shut down this object, causing all future calls to throw exceptions.
        /// </summary>
        public override void Shutdown()
        {
            // Reset returns false instead of throwing, so Close still runs.
            Reset();
            Close();
        }

        public enum SRecType
        {
            Fw,
            Fpga,
            Amx,
            Crb
        }

        public enum InstrumentEnum
        {
            None,
            Idax300,
            Cdax605,
            Delta,
        }

        public enum Device
        {
            CIO,
            BUF200,
            DC,
            EM,
            EM0,
            EM2,
        }

        /// <summary>
        /// Asks for the file size, reads the base64 content, decodes it and checks its MD5 against
        /// the unit's; a nak on the read means empty flash and returns an empty string.
        /// </summary>
        public string ReadFlash(int index)
        {
            int? filesize = null;
            try
            {
                string reply;
                string request = string.Format("#cio.fsize={0}?", index);
                SendRequest(request, out reply);
                // A failed size query leaves filesize null, and the read goes ahead anyway.
                filesize = int.Parse(reply, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }

            if (filesize != null && filesize == 0)
            {
                // an empty file is reported as an error
                throw new Exception();
            }
            List<string> reply_lines;
            try
            {
                // Both the read and the write timeout are 30 s for this request.
                SendRequest("#cio.fread=" + index.ToString(), out reply_lines, 30 * 1000);
            }
            catch (IdaxNakException)
            {
                return string.Empty; // Empty flash memory
            }

            StringBuilder base64 = new StringBuilder();
            foreach (string line in reply_lines)
            {
                // A line containing a NUL character ends the content; blank lines are skipped, and
                // each kept line gets CRLF back.
                if (line.Contains("\0"))
                    break;
                if (!string.IsNullOrEmpty(line.Trim()))
                {
                    base64.Append(line + "\r\n");
                }
            }

            string dataFile = Base64.Decode(base64);
            // Decoded content that is only a single NUL counts as an empty file.
            if (dataFile == "\0")
                dataFile = string.Empty;

            try
            {
                // GetFileMD5 throws IdaxIncompatibleException when the unit cannot report
                // checksums, and the content is then returned unchecked.
                if (GetFileMD5(index) != Md5.GetMD5(dataFile))
                    throw new ChecksumException();
            }
            catch (IdaxIncompatibleException)
            {
            }

            return dataFile;
        }

        /// <summary>
        /// Read data from idax flash memory, file by file.
        /// Errors are stored as partial FlashData object, if ignoreErrors is true.
        /// </summary>
        public FlashData ReadFlash(bool eedata, bool ignoreErrors)
        {
            // With ignoreErrors, a checksum failure stores an empty string for that index and any
            // other read failure leaves the index unset; without it, the first failure propagates.
            FlashData data = new FlashData();

            // Indexes 0 to LastFlashIndex inclusive are read, so there are five files.
            for (int index = 0; index <= LastFlashIndex; index++)
            {
                try
                {
                    string dataFile = ReadFlash(index);
                    data.Memory[index] = dataFile;
                    // Each file read successfully is also saved as a timestamped backup on disk
                    // before the next one is read.
                    SaveFlashDisk(dataFile, index);
                }
                catch (ChecksumException e)
                {
                    if (!ignoreErrors)
                        throw e;
                    data.Memory[index] = string.Empty;
                }
                catch (Exception)
                {
                    if (!ignoreErrors)
                        throw;
                }
            }

            // An incompatible unit leaves the network settings unset, and a failed query can leave
            // them null, since GetIPConfig returns false instead of throwing.
            try
            {
                IPAddress address, netmask, gateway;
                GetIPConfig(out address, out netmask, out gateway);

                data.IpAddress = address;
                data.IpNetmask = netmask;
                data.IpGateway = gateway;
            }
            catch (IdaxIncompatibleException)
            {
            }

            // GetIdax206 never throws; any failure reads as false.
            data.IsIdax206 = GetIdax206();

            try
            {
                data.MacAddress = GetEthConfig();
            }
            catch (IdaxIncompatibleException)
            {
            }

            try
            {
                if (eedata)
                    data.EeData = ReadEeData();
            }
            catch (IdaxIncompatibleException)
            {
            }

            return data;
        }

        /// <summary>
        /// Writes one backup text file per call in the log directory, named with the index and the
        /// local time to the second; empty data writes nothing, and any file error returns false.
        /// </summary>
        private bool SaveFlashDisk(string data, int index)
        {
            if (string.IsNullOrEmpty(data))
                return false;

            DateTime now = DateTime.Now;
            string fileName = string.Format("{0}{1}cal-backup-{2} {3}.txt",
                MixPath.LogDirectory, Path.DirectorySeparatorChar, index, now.ToString("yyyy-MM-dd HH.mm.ss"));

            try
            {
                Directory.CreateDirectory(MixPath.LogDirectory);
                File.WriteAllText(fileName, data);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires version 2.0.99 or later; the checksum is requested before the data, and the
        /// data request may take up to 60 s.
        /// </summary>
        private StringBuilder ReadEeData()
        {
            IdaxIncompatibleException.Test(new Version(2, 0, 99), this);
            StringBuilder base64 = new StringBuilder();
            List<string> lines;

            string checksum = string.Empty;
            SendRequest("#cio.eemd5?", out checksum);
            SendRequest("#cio.eeread?", out lines, 60000);

            foreach (string line in lines)
            {
                if (line.Contains("\0"))
                    break;
                // Lines are trimmed and joined with no separators, so the result is one continuous
                // base64 string.
                base64.Append(line.Trim());
            }
            byte[] buf = Convert.FromBase64String(base64.ToString());
            // The MD5 is taken over the decoded bytes, not the base64 text; the base64 text is
            // what is returned, in the form WriteEeData takes.
            string computed_checksum = Md5.GetMD5(buf);

            if (checksum.Trim() != computed_checksum)
                throw new ChecksumException();

            return base64;
        }

        /// <summary>
        /// To be used at your own risk.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="index"></param>
        public void WriteFlash(string data, int index)
        {
            // data is sent base64-encoded; an empty encoding is sent as the fixed text below
            // instead.
            string base64 = Base64.Encode(data);
            if (string.IsNullOrEmpty(base64))
            {
                base64 = "====";
            }

            try
            {
                string request = string.Format("#cio.fsize={0}?", index);
                string reply;
                SendRequest(request, out reply);

                // The size check compares the character count of the unencoded data with the
                // reported size; a nak skips the check, but a parse error or the size error itself
                // propagates.
                int buffersize = int.Parse(reply, CultureInfo.InvariantCulture);
                if (data.Length > buffersize)
                    throw new Exception("Not enough memory on unit to store file. Try sending a smaller file.");
            }
            catch (IdaxNakException)
            {
            }

            // The command is the header, a CR, the base64 body and a closing %, sent as one
            // request with a 30 s timeout.
            StringBuilder cmd = new StringBuilder();

            cmd.Append("#cio.fwrite=" + index.ToString());
            cmd.Append("\r" + base64);
            cmd.Append("%");
            SendRequest(cmd.ToString(), 30 * 1000);

            try
            {
                // The unit's MD5 of the stored file must match the MD5 of data; units without
                // checksum support skip this check.
                if (GetFileMD5(index) != Md5.GetMD5(data))
                    throw new ChecksumException();
            }
            catch (IdaxIncompatibleException)
            {
            }
        }

        /// <summary>
        /// Only write if the data is not the same
        /// </summary>
        /// <param name="flashData"></param>
        public void WriteFlash(FlashData flashData)
        {
            // force is true, so whenever the unit's current contents differ from flashData,
            // everything in flashData is written.
            bool force = true;

            // The current contents are read with errors ignored and without ee data before being
            // compared.
            FlashData fd = ReadFlash(false, true);

            if (fd.Equals(flashData))
                return;

            if (force)
            {
                for (int index = 0; index <= LastFlashIndex; index++)
                {
                    // Only indexes that are present with non-empty content are written; the others
                    // keep what the unit holds.
                    if (flashData.Memory.ContainsKey(index)
                        && !string.IsNullOrEmpty(flashData.Memory[index]))
                    {
                        WriteFlash(flashData.Memory[index], index);
                    }
                }
                // The network, MAC and flag settings are written after the files; SetIPConfig and
                // SetIdax206 throw NullReferenceException when their values are null, which stops
                // the remaining steps.
                SetIPConfig(flashData.IpAddress, flashData.IpNetmask, flashData.IpGateway);
                SetEthConfig(flashData.MacAddress);
                SetIdax206(flashData.IsIdax206);
                if (flashData.EeData != null)
                    WriteEeData(flashData.EeData);
            }
        }

        /// <summary>
        /// Sends the base64 text after a CRLF, with a closing % and a 60 s timeout, then checks the
        /// unit's MD5 against the MD5 of the decoded bytes.
        /// </summary>
        private void WriteEeData(StringBuilder eedata)
        {
            IdaxIncompatibleException.Test(new Version(2, 0, 99), this);
            StringBuilder writeCommand = new StringBuilder();

            writeCommand.Append("#cio.eewrite");
            writeCommand.Append("\r\n" + eedata);
            writeCommand.Append("%");
            SendRequest(writeCommand.ToString(), 60000);

            string checksum;
            SendRequest("#cio.eemd5?", out checksum);
            byte[] buf = System.Convert.FromBase64String(eedata.ToString());
            string computed_checksum = Md5.GetMD5(buf);
            if (checksum.Trim() != computed_checksum)
                throw new ChecksumException();
        }

        /// <summary>
        /// A null value throws before anything is sent; true is sent as 1 and false as 0.
        /// </summary>
        public void SetIdax206(bool? idax206)
        {
            if (idax206 == null)
                throw new NullReferenceException();

            string request = string.Format("#cio.idax206={0}", idax206 == true ? 1 : 0);

            SendRequest(request, 30 * 1000);
        }

        /// <summary>
        /// The reply must be exactly "1", with no trimming; any error, including a nak, returns
        /// false.
        /// </summary>
        public bool GetIdax206()
        {
            try
            {
                string reply;
                SendRequest("#cio.idax206?", out reply);

                return reply == "1";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only a NullReferenceException from the version test is ignored, and the query is then
        /// tried anyway; anything else the test throws reaches the caller.
        /// </summary>
        private string GetFileMD5(int index)
        {
            Version min_version = new Version(2, 0, 106);

            try
            {
                IdaxIncompatibleException.Test(min_version, this);
            }
            catch (NullReferenceException)
            {
            }

            try
            {
                string request = string.Format("#cio.fmd5={0}?", index);
                string reply;
                SendRequest(request, out reply);
                // The first 32 characters, the length of an MD5 hex string, are kept; a shorter
                // reply or any error other than a nak returns an empty string.
                return reply.Substring(0, 32);
            }
            catch (IdaxNakException)
            {
                // fmd5 is not supported on this unit
                throw new IdaxIncompatibleException(min_version, this);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns false on any query or parse error; out values already parsed before the error
        /// stay set.
        /// </summary>
        public bool GetIPConfig(out IPAddress address, out IPAddress netmask, out IPAddress gateway)
        {
            IdaxIncompatibleException.Test(new Version(2, 0, 89), this);

            address = null;
            netmask = null;
            gateway = null;

            try
            {
                string reply;
                SendRequest("#CIO.IPCONFIG?", out reply);

                // The reply holds the address, netmask and gateway separated by semicolons, each
                // trimmed before parsing; fewer than three parts fail on the index.
                string[] addressStrings = reply.Split(new string[] { ";" }, StringSplitOptions.None);

                address = IPAddress.Parse(addressStrings[0].Trim());
                netmask = IPAddress.Parse(addressStrings[1].Trim());
                gateway = IPAddress.Parse(addressStrings[2].Trim());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// All three addresses are required and are sent as one semicolon-separated command with a
        /// 30 s timeout.
        /// </summary>
        public void SetIPConfig(IPAddress address, IPAddress netmask, IPAddress gateway)
        {
            IdaxIncompatibleException.Test(new Version(2, 0, 89), this);

            if (address == null || netmask == null || gateway == null)
                throw new NullReferenceException();

            SendRequest("#CIO.IPCONFIG=" + address.ToString()
                + ";" + netmask.ToString() + ";" + gateway.ToString(),
                30 * 1000);
        }

        /// <returns>mac address or null on error</returns>
        public PhysicalAddress GetEthConfig()
        {
            // Returns null on any query or parse error, but an old unit still makes the version
            // test above throw.
            IdaxIncompatibleException.Test(new Version(2, 0, 89), this);
            try
            {
                string reply;
                SendRequest("#CIO.ETHCONFIG?", out reply);
                return PhysicalAddress.Parse(reply.Trim());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <param name="address"></param>
        /// <exception cref="IdaxIncompatibleException">FW was too old</exception>
        public void SetEthConfig(PhysicalAddress address)
        {
            IdaxIncompatibleException.Test(new Version(2, 0, 89), this);

            // Each byte becomes two uppercase hex digits joined by dashes; for example, bytes 0A,
            // FF and 03 give "0A-FF-03".
            byte[] bytes = address.GetAddressBytes();
            StringBuilder str = new StringBuilder();
            int a = 0;
            foreach (byte b in bytes)
            {
                if (a++ != 0)
                    str.Append("-");
                str.Append(b.ToString("X2"));
            }
            SendRequest("#CIO.ETHCONFIG=" + str.ToString(),
                30 * 1000);
        }

        public void CioEnableLookback()
        {
            // The reply is read and dropped; a nak still throws.
            SendRequest("#CIO.ENLOOPBK=1");
        }

        public void CheckOutput()
        {
            // Waits 100 ms before asking, then accepts only a trimmed reply of "1".
            Thread.Sleep(100);
            string reply;
            SendRequest("#CIO.5VIND?", out reply);
            if (reply.Trim() == "1")
            {
                return;
            }
            throw new NonFatalException("Please make sure that the output switch is turned on.");
        }

        public bool DspOverload()
        {
            // Four replies, the upper and lower extremes for channels 0 and 1, fill the array
            // sized by Channels.
            string[] reply = new string[Channels];
            SendRequest("#dsp.extremeup0?", out reply[0]);
            SendRequest("#dsp.extremelow0?", out reply[1]);
            SendRequest("#dsp.extremeup1?", out reply[2]);
            SendRequest("#dsp.extremelow1?", out reply[3]);

            foreach (string ch in reply)
            {
                // Any non-zero value means overload; a reply that is not an integer, including an
                // empty one, throws FormatException.
                if (int.Parse(ch, CultureInfo.InvariantCulture) != 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Get a list of port names, to our interface to choose
        /// </summary>
        public static IEnumerable<string> GetPortNames()
        {
            // Port names come from the Windows registry entries of two USB serial drivers and are
            // kept only if the system lists them now, in the system's order.
            List<string> ourPorts = new List<string>();
            List<string> goodPorts = new List<string>();

            GetFtdiPortNames(ref ourPorts);
            GetSilabsPortNames(ref ourPorts);

            foreach (string port in SerialPort.GetPortNames())
            {
                if (ourPorts.Contains(port))
                    goodPorts.Add(port);
            }

            return goodPorts;
        }

        /// <summary>
        /// Each FTDIBUS device subkey is read for its PortName value; a device without the
        /// parameters key is skipped, and a missing FTDIBUS key adds nothing.
        /// </summary>
        protected static void GetFtdiPortNames(ref List<string> portNames)
        {
            RegistryKey localmachine = Registry.LocalMachine;
            RegistryKey ftdibus = localmachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS");

            try
            {
                foreach (string device in ftdibus.GetSubKeyNames())
                {
                    try
                    {
                        RegistryKey dev = ftdibus.OpenSubKey(device + "\\0000\\Device Parameters");
                        portNames.Add((string)dev.GetValue("PortName"));
                        dev.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                ftdibus.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// SERIALCOMM maps device names to port names; only entries whose name starts with the
        /// Silabser device prefix are taken.
        /// </summary>
        protected static void GetSilabsPortNames(ref List<string> portNames)
        {
            RegistryKey localmachine = Registry.LocalMachine;
            RegistryKey hardware = localmachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");

            try
            {
                foreach (string key in hardware.GetValueNames())
                {
                    try
                    {
                        if (key.StartsWith("\\Device\\Silabser"))
                        {
                            portNames.Add((string)hardware.GetValue(key));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                hardware.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The local Data folder copy is used only when it exists and the common copy does not;
        /// otherwise the common path is read, and a missing file there throws.
        /// </summary>
        public void MergeDefaultXml(string fileName, ref XmlDocument doc, bool overwrite)
        {
            string dataLocal = "Data" + Path.DirectorySeparatorChar;
            string dataCommon = MixPath.CommonDataDirectory + fileName;

            string path;
            if (File.Exists(dataLocal + fileName) && !File.Exists(dataCommon))
                path = dataLocal + fileName;
            else
                path = dataCommon;

            string defaultXml = File.ReadAllText(path);

            var encoding = new UTF8Encoding();
            byte[] defaultBytes = encoding.GetBytes(defaultXml);
            // The text is encoded again as UTF-8 bytes and loaded from a stream.
            var stream = new MemoryStream(defaultBytes);

            XmlDocument def_doc = new XmlDocument();
            def_doc.Load(stream);

            // doc is replaced by the merged result through ref, so the caller's variable points to
            // the new document.
            doc = XmlMerge.Merge(doc, def_doc, overwrite);
        }

        /// <summary>
        /// Succeeds only when the first reply line starts with #REBOOT, in any case; a #NAK second
        /// line, no first line or any other first line throws IdaxNakException.
        /// </summary>
        public void Restart()
        {
            string command = "#cio.reboot";
            lock (writeLock)
            {
                int oldReadTimeout = serialPort.ReadTimeout;
                // The short timeout lets the two reply lines be read without a long wait; the read
                // timeout is put back before returning or throwing.
                WriteLine(command);
                serialPort.ReadTimeout = 100;

                string line_one = null, line_two;
                try
                {
                    line_one = ReadLine();
                    line_two = ReadLine();
                    // This throw is not caught by the TimeoutException handler, so it leaves the
                    // method after the finally restores the timeout.
                    if (line_two.Trim().StartsWith(NakReply))
                        throw new IdaxNakException(command, "Unknown reply");
                }
                catch (TimeoutException) { }
                finally
                {
                    serialPort.ReadTimeout = oldReadTimeout;
                }

                // A timeout on the second line is tolerated as long as the first line was the
                // reboot reply.
                if (line_one != null && line_one.Trim().ToUpper().StartsWith("#REBOOT"))
                {
                    return;
                }
            }
            throw new IdaxNakException(command, "Unknown reply");
        }
    }
}
