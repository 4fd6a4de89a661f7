/*
 * Drives an extension unit through the instrument's text request channel: most calls build a
 * "#"+Name command, send it with Instr.SendRequest and parse the reply, while the serial calls use
 * "#sys." commands instead. GetConfig maps the unit's reported code to one of three unit types,
 * and that type chooses the serial label and the default calibration file. Calibration is XML kept
 * in unit memory as Base64 lines, checked by MD5 on both read and write. SaveDefaultXml chains
 * ReadCalibration, GetConfig, a default merge and WriteCalibration in that order. ReadClimate
 * parses key=value tokens into three ClimateData objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;

namespace MixHardware
{
        public class Xvu : Mcu
        {
                #region Fields

                /// <summary>
                /// Checked against Instr by IdaxIncompatibleException.Test before the config query
                /// and both serial calls; SetConfig and the calibration calls do not check it.
                /// </summary>
                private static Version MinDeviceConfigVersion = new Version(2, 0, 517);
                /// <summary>
                /// The three default file names are handed to Instr.MergeDefaultXml, one per
                /// XvuConfig value.
                /// </summary>
                private const string DefaultHvuXmlFile = "DeltaHvu.xml";
                private const string DefaultCalboxXmlFile = "DeltaCalbox.xml";
                private const string DefaultVaxXmlFile = "IdaxVax.xml";

                #endregion

                #region Constructor

                public Xvu(IdaxPlatform instr, string name)
                        : base(instr, name)
                {
                }

                #endregion

                #region Config methods

                /// <summary>
                /// Values are the codes the unit reports, in hex, for getconfig: a reply of "a1"
                /// parses to 161, which is DeltaCalbox.
                /// </summary>
                public enum XvuConfig
                {
                        DeltaHvu = 160,
                        DeltaCalbox = 161,
                        IdaxVax = 162,
                }

                /// <summary>
                /// Every failure surfaces as UnknownCalboxException, and the message tells the
                /// cases apart. An unknown code or an unparsable reply reaches the general catch,
                /// so it reads as "not configured".
                /// </summary>
                public XvuConfig GetConfig()
                {
                        IdaxIncompatibleException.Test(MinDeviceConfigVersion, Instr);

                        try
                        {
                                // query unit configuration and help automatically pick a user interface
                                string reply;
                                Instr.SendRequest("#" + Name + ".getconfig?", out reply);
                                int val = Convert.ToInt32(reply, 16);
				
                                if (val == (int)XvuConfig.DeltaHvu)
                                        return XvuConfig.DeltaHvu;

                                if (val == (int)XvuConfig.DeltaCalbox)
                                        return XvuConfig.DeltaCalbox;

				if (val == (int)XvuConfig.IdaxVax)
					return XvuConfig.IdaxVax;
				
                                // Sentinel for a code that matches no member; the catch
                                // (Exception) block below turns it into the "not configured"
                                // message.
                                throw new Exception();
                        }
                        catch (XvuNoReplyException)
                        {
				throw new Calbox.UnknownCalboxException("No HVU or calibration box found.");
                        }
                        catch (XvuVersionException)
                        {
				throw new Calbox.UnknownCalboxException("HVU or calibration box firmware is out of date.");
                        }
                        catch (Exception)
                        {
                                throw new Calbox.UnknownCalboxException("HVU or calibration box has not been configured.");
                        }
                }

                /// <summary>
                /// A null config is rejected before anything is sent. Otherwise the code is sent as
                /// lowercase hex, so IdaxVax (162) becomes "setconfig=0xa2", the same form
                /// GetConfig parses back.
                /// </summary>
                public void SetConfig(XvuConfig? config)
                {
                        if (config == null)
                                throw new Calbox.UnknownCalboxException("Unable to set device configuration.");

                        string cmd = string.Format("#" + Name + ".setconfig=0x{0:x}", (int)config);
                        Instr.SendRequest(cmd);
                }
                #endregion

                #region Serial number methods

                /// <summary>
                /// The serial is read with a system-level command, so it does not depend on Name.
                /// </summary>
                public string GetSerial()
                {
                        IdaxIncompatibleException.Test(MinDeviceConfigVersion, Instr);

                        string serial;
                        Instr.SendRequest("#sys.getxvuserial?", out serial);
                        return serial;
                }

                public void SetSerial(string serial)
                {
                        IdaxIncompatibleException.Test(MinDeviceConfigVersion, Instr);

                        Instr.SendRequest("#sys.setxvuserial=" + serial);
                }

                /// <summary>
                /// Makes two requests, GetConfig and then GetSerial, and fills the SerialNumber
                /// resource with the type label and the serial. A failing config query throws
                /// before the serial is read.
                /// </summary>
                public string GetSerialString()
                {
                        Xvu.XvuConfig config = GetConfig();

                        string sn = string.Empty;
                        if (config == XvuConfig.DeltaHvu)
                                sn = Properties.Resources.SerialHvu;
                        else if (config == XvuConfig.DeltaCalbox)
                                sn = Properties.Resources.SerialCalBox;
			else if (config == XvuConfig.IdaxVax)
				sn = Properties.Resources.SerialVax;

                        return string.Format(Properties.Resources.SerialNumber, sn, GetSerial());
                }
                #endregion

                #region Calibration methods

                /// <summary>
                /// Reads the stored size, then the dump. The first line carries "MD5:&lt;hash&gt;",
                /// and the following lines are Base64 text. The decoded text must parse as XML and
                /// match the hash.
                /// </summary>
                public string ReadCalibration()
                {
                        string reply;
                        Instr.SendRequest("#" + Name + ".eesize?", out reply);
                        int eesize = int.Parse(reply, CultureInfo.InvariantCulture);
                        // A zero size throws a plain Exception, not InvalidDataException, so
                        // SaveDefaultXml does not treat it as an empty unit.
                        if (eesize == 0) throw new Exception();

                        List<string> sl;
                        // The third argument gives the dump request a longer wait (30000) than the
                        // other requests.
                        Instr.SendRequest("#" + Name + ".eeread?", out sl, 30000);

                        StringBuilder sb = new StringBuilder();
                        bool first = false;
                        string md5 = string.Empty;
                        foreach (string s in sl)
                        {
                                if (first == false)
                                {
                                        // For "MD5: 9f3c" the split drops the empty part before
                                        // the marker, and Trim leaves "9f3c".
                                        md5 = s.Split(new string[] { "MD5:" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                                        first = true;
                                }
                                else
                                {
                                        // A line containing NUL marks the end of written data; it
                                        // and all later lines are ignored.
                                        if (s.Contains("\0"))
											break;

                                        // Blank lines are dropped, and each kept line is rejoined
                                        // with CRLF before decoding.
                                        if (!string.IsNullOrEmpty(s.Trim()))
                                                sb.Append(s + "\r\n");
                                }
                        }

                        string result = Base64.Decode(sb);

                        // Checking if calibration file is well formed.
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                        try
                        {
                                MemoryStream m = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(result));
                                doc.Load(m);
                        }
                        catch (Exception ex)
                        {
                                throw new InvalidDataException("No calibration data found on device.", ex);
                        }

                        // The hash is compared only after the XML check, so malformed data is
                        // reported as missing rather than as a checksum error.
                        if (md5 != Md5.GetMD5(result))
                        {
                                throw new ChecksumException();
                        }

                        return result;
                }

                /// <summary>
                /// Serializes with tab indents, CRLF line breaks and UTF-8 without a byte-order
                /// mark, then hands the text to the string overload. With a mark, a leading U+FEFF
                /// would be in the decoded string and so in the size check and the hash.
                /// </summary>
                public void WriteCalibration(XmlDocument doc)
                {
                        XmlWriterSettings settings = new XmlWriterSettings();
                        settings.Indent = true;
                        settings.IndentChars = "\t";
                        settings.NewLineChars = "\r\n";
                        settings.NewLineHandling = NewLineHandling.Replace;
                        settings.Encoding = new System.Text.UTF8Encoding(false);
                        MemoryStream stream = new MemoryStream();
                        StreamWriter sw = new StreamWriter(stream, settings.Encoding);
                        #region Write XML to file
                        XmlWriter xw = XmlWriter.Create(sw, settings);
                        doc.Save(xw);
                        // Closing the writer flushes it into stream. ToArray still works on a
                        // closed MemoryStream.
                        xw.Close();
                        #endregion
                        WriteCalibration(new System.Text.UTF8Encoding().GetString(stream.ToArray()));
                }

                /// <summary>
                /// Checks the stored size, sends the Base64 text in one eewrite request, and
                /// compares the MD5 in the reply with the hash of the original, unencoded text.
                /// </summary>
                public void WriteCalibration(string data)
                {
                        string enc = Base64.Encode(data);

                        // Avoid sending empty string, it confuses the microcontroller
                        // It's OK for a calibratio file to be empty.
                        if (string.IsNullOrEmpty(enc))
                                enc = "====";

                        string reply;
                        Instr.SendRequest("#" + Name + ".eesize?", out reply);
                        int eesize = int.Parse(reply, CultureInfo.InvariantCulture);

                        // The limit is tested against the character count of the raw text, not of
                        // enc. With eesize 4096, a 4097-character document is refused.
                        if (data.Length > eesize)
                        {
                                throw new Exception("Not enough memory on unit to store file. Try sending a smaller file.");
                        }

                        StringBuilder sb = new StringBuilder();
                        sb.Append("#" + Name + ".eewrite");
                        // Request layout: command, CR, Base64 block, CR, then '%' as the
                        // terminator.
                        sb.Append("\r" + enc + "\r");
                        sb.Append("%");

                        Instr.SendRequest(sb.ToString(), out reply, 30000);
                        // Takes the hash from a reply shaped like "MD5: <hash>", the same form
                        // ReadCalibration parses.
                        string md5 = reply.Split(new string[] { "MD5:" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();

                        if (md5 != Md5.GetMD5(data))
                        {
                                throw new ChecksumException();
                        }
                }

                #endregion

                #region Default calibration file methods

                /// <summary>
                /// Rebuilds the stored calibration: the current document, or an empty one, gets the
                /// defaults for the reported unit type merged in with overwrite set to true, and
                /// the result is written back.
                /// </summary>
                public void SaveDefaultXml()
                {
                        XmlDocument doc = new XmlDocument();
                        try
                        {
                                // Only a unit without calibration data gives an empty document
                                // for the defaults; other read failures are thrown, so existing
                                // calibration is not replaced.
                                string res = ReadCalibration();
                                MemoryStream m = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(res));
                                doc = new System.Xml.XmlDocument();
                                doc.Load(m);
                        }
                        catch (InvalidDataException)
                        { }

                        // The type is queried after the read, so a failing config query stops the
                        // method before anything is written.
                        Xvu.XvuConfig config = GetConfig();
                        if (config == XvuConfig.DeltaHvu)
                                MergeDefaultHvuXml(ref doc, true);
                        else if (config == XvuConfig.DeltaCalbox)
                                MergeDefaultCalboxXml(ref doc, true);
			else if (config == XvuConfig.IdaxVax)
				MergeDefaultVaxXml(ref doc, true);

			// Writes even when the merge changed nothing, and writes the empty document if the
			// type matched no branch.
			WriteCalibration(doc);
                }

                /// <summary>
                /// The three merge helpers differ only in file name. doc is passed by ref, so
                /// MergeDefaultXml may replace the document instance.
                /// </summary>
                private void MergeDefaultHvuXml(ref XmlDocument doc, bool overwrite)
                {
                        Instr.MergeDefaultXml(DefaultHvuXmlFile, ref doc, overwrite);
                }

                private void MergeDefaultCalboxXml(ref XmlDocument doc, bool overwrite)
                {
                        Instr.MergeDefaultXml(DefaultCalboxXmlFile, ref doc, overwrite);
                }

		private void MergeDefaultVaxXml(ref XmlDocument doc, bool overwrite)
		{
			Instr.MergeDefaultXml(DefaultVaxXmlFile, ref doc, overwrite);
		}

                #endregion

                #region Climate parameter methods

                /// <summary>
                /// The out parameters are assigned before the request. Values parsed before a
                /// critical status throws are therefore already in the caller's objects.
                /// </summary>
                public void ReadClimate(out ClimateData temp, out ClimateData humid, out ClimateData extTemp)
                {
                        ClimateData temperatureInternal = new ClimateData()
                        {
                                Name = "temp",
                                LongName = "Divider",
                                Unit = "°C",
                        };
                        temp = temperatureInternal;

                        ClimateData humidityInternal = new ClimateData()
                        {
                                Name = "humid",
                                LongName = "Humidity",
                                Unit = "% RH",
                        };
                        humid = humidityInternal;

                        ClimateData temperatureExternal = new ClimateData()
                        {
                                Name = "ttemp",
                                LongName = "Transformer",
                                Unit = "°C",
                        };
                        extTemp = temperatureExternal;

                        string reply;
                        Instr.SendRequest("#" + Name + ".climate?", out reply);

                        // A reply such as "temp=23.5 temp_warn=40 ttemp_status=ok" is split at
                        // spaces, and each token is offered to all three parsers. Keys match
                        // exactly, so "ttemp" tokens never update temp.
                        string[] lines = reply.Split(' ');
                        foreach (string s in lines)
                        {
                                ParseClimate(s, temp);
                                ParseClimate(s, humid);
                                ParseClimate(s, extTemp);
                        }
                }

                /// <summary>
                /// Splits the token at '=' and matches the key against Name and the _warn, _crit
                /// and _status suffixes; a token with no matching key is ignored.
                /// </summary>
                private void ParseClimate(string data, ClimateData climate)
                {
                        string[] raw = data.Split('=');
                        if (raw[0] == climate.Name)
                                climate.Value = double.Parse(raw[1], CultureInfo.InvariantCulture);
                        else if (raw[0] == climate.Name + "_warn")
                                climate.Warn = double.Parse(raw[1], CultureInfo.InvariantCulture);
                        else if (raw[0] == climate.Name + "_crit")
                                climate.Crit = double.Parse(raw[1], CultureInfo.InvariantCulture);
                        else if (raw[0] == climate.Name + "_status")
                        {
                                // Any status other than "warn" or "crit" counts as Ok.
                                if (raw[1] == "warn")
                                        climate.Status = ClimateStatus.Warn;
                                else if (raw[1] == "crit")
                                {
                                        climate.Status = ClimateStatus.Crit;
                                        // Throwing here stops the loop in ReadClimate, so tokens
                                        // after this one, including other sensors' values, stay
                                        // unparsed.
                                        throw new XvuClimateCritException(climate);
                                }
                                else
                                        climate.Status = ClimateStatus.Ok;
                        }
                }

                public enum ClimateStatus
                {
                        Ok,
                        Warn,
                        Crit,
                }

                /// <summary>
                /// Holds one sensor reading. Fields missing from the reply keep their defaults: 0
                /// for the numbers and Ok for Status, the enum's zero value.
                /// </summary>
                public class ClimateData
                {
                        public double Value { get; set; }
                        public double Warn { get; set; }
                        public double Crit { get; set; }
                        public ClimateStatus Status { get; set; }
                        public string Name { get; set; }
                        public string LongName { get; set; }
                        public string Unit { get; set; }
                }
                #endregion
        }
}
