/*
 * Exercises DeltaInstrument against one InstrumentStandIn that every test in the class shares
 * through the DeltaUnit fixture. That fixture opens the instrument on the unit's port with
 * configuration "delta4" and firmware "2.0-600". Each test sets unit fields such as Status,
 * Silent, Files or a module's Config and Memory, calls the instrument, then checks its results and
 * the unit's state. All tests use the same unit and instrument, so a test that changes shared
 * state puts it back in a finally block, and later assertions rely on those restored values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using MixCommon;
using MixHardware.Calbox;
using MixHardware.Delta;
using MixHardware.Stubs;
using Xunit;

namespace MixHardware.Tests
{
    /// <summary>
    /// xUnit builds one DeltaUnit for the whole class and passes it to each test's constructor, so
    /// state one test leaves on the unit is seen by the next.
    /// </summary>
    public class DeltaTests : IClassFixture<DeltaUnit>
    {
        private readonly InstrumentStandIn unit;
        private readonly DeltaInstrument delta;
        /// <summary>
        /// The unit's "crb" module; its Config, Memory, Climate, Absent and Outdated fields drive
        /// the Xvu, calibration box and HVU tests below.
        /// </summary>
        private readonly Module crb;

        public DeltaTests(DeltaUnit opened)
        {
            unit = opened.Unit;
            delta = opened.Instrument;
            crb = unit.Modules["crb"];
        }

        [Fact]
        public void SendsCommandsAndRequestsAndTypesTheReplies()
        {
            // A reset goes through SendCommand and both SendRequest overloads, with the default
            // timeout and with 500 ms, and none of them returns a payload.
            delta.SendCommand("#RST");
            delta.SendRequest("#RST");
            delta.SendRequest("#RST", 500);
            string line;
            // The identity line is the fixture's configuration and firmware joined by a comma, so
            // it changes if DeltaUnit is built with other values.
            delta.SendRequest("#IDN?", out line);
            Assert.Equal("delta4,2.0-600", line);
            delta.SendRequest("#IDN?", out line, 500);
            Assert.Equal("delta4,2.0-600", line);
            unit.Status = new List<string> { "interlock_btn0", "interlock_beacon" };
            List<string> lines;
            // The list overload returns one entry for each status line the unit reports, in the
            // unit's order.
            delta.SendRequest("#amx.status?", out lines);
            Assert.Equal(unit.Status, lines);
            delta.SendRequest("#amx.status?", out lines, 500);
            Assert.Equal(unit.Status, lines);

            // The unit does not know this request and refuses it, which raises IdaxNakException
            // carrying both the request text and the unit's error text.
            var nak = Assert.Throws<IdaxNakException>(() => delta.SendRequest("#foo.bar?"));
            Assert.Equal("#foo.bar?", nak.Request);
            Assert.Equal("unknown command", nak.Error);

            // With Silent set the unit never replies, so the 200 ms request times out as a
            // NonFatalException; Silent is cleared in finally so other tests get replies.
            unit.Silent = true;
            try
            {
                Assert.Throws<NonFatalException>(() => delta.SendRequest("#IDN?", 200));
            }
            finally
            {
                unit.Silent = false;
            }
        }

        [Fact]
        public void ExceptionRefusalsAreTypedByModuleAndCause()
        {
            unit.Modules["amx"].Absent = true;
            crb.Outdated = true;
            try
            {
                // ThrowsAny is needed because the thrown type is a subclass chosen per module: an
                // absent "amx" module gives AmxNoReplyException and an outdated "crb" module gives
                // XvuVersionException.
                var noReply = Assert.ThrowsAny<McuPingException>(() => delta.SendRequest("#amx.ping?"));
                Assert.Equal("AmxNoReplyException", noReply.GetType().Name);
                Assert.Equal("no reply", noReply.Error);
                var version = Assert.ThrowsAny<McuVersionException>(() => delta.SendRequest("#crb.ping?"));
                Assert.Equal("XvuVersionException", version.GetType().Name);
            }
            finally
            {
                unit.Modules["amx"].Absent = false;
                crb.Outdated = false;
            }
        }

        [Fact]
        public void IdentifiesTheFirmware()
        {
            // The three-part version comes from the firmware tag "2.0-600", with the part after
            // the dash becoming the third number.
            Assert.Equal(new Version(2, 0, 600), delta.GetVersion());
            IdaxPlatform.InstrumentEnum model;
            delta.GetVersion(out model);
            Assert.Equal(IdaxPlatform.InstrumentEnum.Delta, model);
            Version version;
            string config, tag, build;
            delta.GetVersion(out version, out config, out tag, out build);
            Assert.Equal("delta4", config);
            Assert.Equal("2.0-600", tag);

            // Test returns quietly when the required version equals the device's. When the
            // required version is higher, here by one in the third part, it throws and names both
            // versions in the message.
            IdaxIncompatibleException.Test(new Version(2, 0, 600), delta);
            var e = Assert.Throws<IdaxIncompatibleException>(() => IdaxIncompatibleException.Test(new Version(2, 0, 601), delta));
            Assert.Equal("This feature requires device configuration version 2.0.601. Device configuration version 2.0.600 was found.", e.Message);
        }

        [Fact]
        public void MeasuresPerChannelAndChecksTheUnit()
        {
            // With the unit's default values, an argument of 0.5 gives Freq 50 and Samples 5000;
            // the loop then checks DC bits and the complex U value for each of
            // IdaxPlatform.Channels channels.
            MeasResults results = delta.DspMeas(0.5);
            Assert.Equal(50, results.Freq);
            Assert.Equal(5000, results.Samples);
            for (int i = 0; i < IdaxPlatform.Channels; i++)
            {
                Assert.Equal(unit.Dc[i], results[i].DcBits);
                Assert.Equal(unit.Real[i], results[i].U.Real);
                Assert.Equal(unit.Imaginary[i], results[i].U.Imaginary);
            }

            Assert.False(delta.DspOverload());
            // A single extreme of -2 on channel 3 is enough for DspOverload to report true; the
            // value goes back to 0 so later measurements are not overloaded.
            unit.Extremes[3] = -2;
            Assert.True(delta.DspOverload());
            unit.Extremes[3] = 0;

            delta.CheckOutput();
            // With the output switched off, CheckOutput throws a NonFatalException whose message
            // asks the user to turn the switch on.
            unit.OutputOn = false;
            var off = Assert.Throws<NonFatalException>(() => delta.CheckOutput());
            Assert.Equal("Please make sure that the output switch is turned on.", off.Message);
            unit.OutputOn = true;

            // CioEnableLookback is checked only through its effect, the unit's Loopback flag.
            delta.CioEnableLookback();
            Assert.True(unit.Loopback);
        }

        [Fact]
        public void WritesTheCalibrationDocumentWithItsDateAndDefaults()
        {
            // Config 0xa0 and empty crb memory put the module in a known state before the
            // calibration document is read and written back.
            crb.Config = 0xa0;
            crb.Memory = new byte[0];
            delta.ReadCalibrationData();
            var date = new DateTime(2026, 3, 5, 14, 7, 9);
            // WriteCalibrationData stores the given date in CalibrateDate and writes the document
            // to file 0, with the date as year-month-day in the Date value.
            delta.WriteCalibrationData(delta.CalibrationDoc, date);
            Assert.Equal(date, delta.CalibrateDate);
            Assert.Contains("<V n=\"Date\">2026-03-05</V>", unit.Files[0]);
            Assert.Equal("Calibration", delta.CalibrationDoc.DocumentElement.Name);

            // SaveDefaultXml fills the empty crb memory with default calibration data, which
            // includes TR 1, and leaves CalibrateDate unchanged.
            delta.SaveDefaultXml();
            Assert.Equal(date, delta.CalibrateDate);
            Assert.Contains("<TR>1</TR>", Encoding.UTF8.GetString(crb.Memory));
        }

        [Fact]
        public void BacksUpAndRestoresTheFlash()
        {
            // WriteFlash(text, n) stores the text in unit file n, and ReadFlash(n) reads it back.
            delta.WriteFlash("<a>one</a>", 1);
            delta.WriteFlash("two", 2);
            Assert.Equal("<a>one</a>", unit.Files[1]);
            Assert.Equal("two", delta.ReadFlash(2));
            unit.EeData = new byte[] { 1, 2, 3 };

            // This full read also captures the IP settings and the EE data, and it leaves a backup
            // of file 2 in the log directory, which is checked below by name pattern and content.
            FlashData snapshot = delta.ReadFlash(true, false);
            Assert.Equal("<a>one</a>", snapshot.Memory[1]);
            Assert.Equal("two", snapshot.Memory[2]);
            Assert.Equal(IPAddress.Parse("10.1.2.3"), snapshot.IpAddress);
            Assert.Equal(IPAddress.Parse("10.1.2.1"), snapshot.IpGateway);
            Assert.Equal("AQID", snapshot.EeData.ToString());
            FlashData again = delta.ReadFlash(true, false);
            // A new builder with the same text but another capacity still compares equal, so
            // Equals compares EE data by content.
            again.EeData = new StringBuilder("AQID", 4096);
            Assert.True(snapshot.Equals(again));
            Assert.Contains(Directory.GetFiles(MixPath.LogDirectory, "cal-backup-2 *.txt"), f => File.ReadAllText(f) == "two");

            // The unit's file 1, IP settings and EE data are all changed so that
            // WriteFlash(snapshot) has to put each one back; the unit keeps the IP settings as
            // "address;netmask;gateway".
            unit.StoreFile(1, "changed");
            unit.IpConfig = "10.9.9.9;255.0.0.0;10.9.9.1";
            unit.EeData = new byte[0];
            delta.WriteFlash(snapshot);
            Assert.Equal("<a>one</a>", unit.Files[1]);
            Assert.Equal("10.1.2.3;255.255.255.0;10.1.2.1", unit.IpConfig);
            Assert.Equal(new byte[] { 1, 2, 3 }, unit.EeData);
        }

        [Fact]
        public void FlashReadErrorsThrowUnlessIgnored()
        {
            // A file size of 0 makes the full read fail; with the second flag set, the error is
            // ignored and the snapshot's Memory comes back empty.
            unit.FileSize = 0;
            try
            {
                Assert.ThrowsAny<Exception>(() => delta.ReadFlash(false, false));
                Assert.Empty(delta.ReadFlash(false, true).Memory);
            }
            finally
            {
                unit.FileSize = 65536;
            }

            delta.WriteFlash("good", 3);
            // The file text is changed after WriteFlash stored its checksum, so every read of file
            // 3 finds an MD5 mismatch.
            unit.Files[3] = "flipped";
            try
            {
                Assert.Equal("MD5 checksum error.", Assert.ThrowsAny<Exception>(() => delta.ReadFlash(3)).Message);
                Assert.Equal("MD5 checksum error.", Assert.ThrowsAny<Exception>(() => delta.ReadFlash(false, false)).Message);
                // When errors are ignored, a file that fails its checksum is kept as an empty
                // string instead of throwing.
                Assert.Equal(string.Empty, delta.ReadFlash(false, true).Memory[3]);
            }
            finally
            {
                // Clearing both the file and its checksum keeps later full reads in this class
                // from failing on file 3.
                unit.Files[3] = unit.FileSums[3] = null;
            }
        }

        [Fact]
        public void WriteFlashOfAMatchingSnapshotWritesNothing()
        {
            delta.WriteFlash("same", 4);
            FlashData snapshot = delta.ReadFlash(false, false);
            // Received is cleared so only the requests WriteFlash(snapshot) sends are checked; a
            // snapshot equal to the unit's current contents must send no file write, IP
            // configuration or idax206 request.
            unit.Received.Clear();
            delta.WriteFlash(snapshot);
            Assert.DoesNotContain(unit.Received, r => r.Contains("write") || r.Contains("CONFIG=") || r.Contains("idax206="));
        }

        [Fact]
        public void KeepsNetworkAndOptionSettings()
        {
            delta.SetIPConfig(IPAddress.Parse("10.4.5.6"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("10.4.0.1"));
            IPAddress address, netmask, gateway;
            Assert.True(delta.GetIPConfig(out address, out netmask, out gateway));
            Assert.Equal(IPAddress.Parse("10.4.5.6"), address);
            Assert.Equal(IPAddress.Parse("255.255.0.0"), netmask);
            Assert.Equal(IPAddress.Parse("10.4.0.1"), gateway);

            delta.SetEthConfig(PhysicalAddress.Parse("001A2B3C4D5F"));
            // The unit keeps the MAC address in dashed hex form, and GetEthConfig parses it back
            // into an equal PhysicalAddress.
            Assert.Equal("00-1A-2B-3C-4D-5F", unit.EthConfig);
            Assert.Equal(PhysicalAddress.Parse("001A2B3C4D5F"), delta.GetEthConfig());

            // The idax206 option is checked in both directions, so a getter that always returned
            // one value would fail.
            delta.SetIdax206(true);
            Assert.True(delta.GetIdax206());
            delta.SetIdax206(false);
            Assert.False(delta.GetIdax206());
        }

        [Fact]
        public void PingsAndUpdatesTheAmx()
        {
            Assert.True(delta.Amx.Ping());
            Assert.Equal("1.4-12", delta.Amx.GetVersion());
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            string file = Path.GetTempFileName();
            // The two-line S-record file is sent once by path and once as a stream; each update
            // returns "1.4" and sends "#amx.fwupgrade" once, which gives the count of 2.
            File.WriteAllText(file, "S00600004844521B\nS9030000FC\n");
            unit.Received.Clear();
            Assert.Equal("1.4", delta.AmxUpdate(file, worker));
            Assert.Equal("1.4", delta.Amx.Update(new MemoryStream(File.ReadAllBytes(file)), worker));
            Assert.Equal(2, unit.Received.Count(r => r == "#amx.fwupgrade"));
            File.Delete(file);

            // With the module absent, Ping returns false and GetVersion returns "N/A" instead of
            // throwing; the module is put back in finally.
            unit.Modules["amx"].Absent = true;
            try
            {
                Assert.False(delta.Amx.Ping());
                Assert.Equal("N/A", delta.Amx.GetVersion());
            }
            finally
            {
                unit.Modules["amx"].Absent = false;
            }
        }

        [Fact]
        public void ConfiguresTheXvuAndKeepsItsMemory()
        {
            // Config 0xa0 reads as DeltaHvu, and setting DeltaCalbox changes the config byte to
            // 0xa1; later tests use these two values to choose between HVU and calibration box.
            crb.Config = 0xa0;
            Assert.Equal(Xvu.XvuConfig.DeltaHvu, delta.Xvu.GetConfig());
            delta.Xvu.SetConfig(Xvu.XvuConfig.DeltaCalbox);
            Assert.Equal(0xa1, crb.Config);
            delta.Xvu.SetSerial("CB-7");
            Assert.Equal("CB-7", delta.Xvu.GetSerial());
            Assert.Equal("CalBox serial number: CB-7", delta.Xvu.GetSerialString());

            delta.Xvu.WriteCalibration("<Calibration><X>1</X></Calibration>");
            Assert.Equal("<Calibration><X>1</X></Calibration>", delta.Xvu.ReadCalibration());
            // Going back to config 0xa0 with empty memory lets SaveDefaultXml write fresh
            // defaults, which include TR 1.
            crb.Config = 0xa0;
            crb.Memory = new byte[0];
            delta.Xvu.SaveDefaultXml();
            Assert.Contains("<TR>1</TR>", delta.Xvu.ReadCalibration());
            // A checksum mismatch keeps the unit's calibration instead of replacing it by defaults.
            crb.Memory = Encoding.UTF8.GetBytes("<Calibration><!--?--></Calibration>");
            // Changing one byte keeps the text the same length but breaks its checksum;
            // Assert.Same then shows the memory array was never replaced.
            crb.Memory[17] = 0xff;
            byte[] kept = crb.Memory;
            Assert.Equal("MD5 checksum error.", Assert.ThrowsAny<Exception>(() => delta.Xvu.SaveDefaultXml()).Message);
            Assert.Same(kept, crb.Memory);

            // A humidity reading of 75 gives Warn status, while temperature 25 stays below its
            // warn limit of 40 and critical limit of 50 and reads Ok.
            crb.Climate["humid"][0] = 75;
            Xvu.ClimateData temp, humid, transformer;
            delta.Xvu.ReadClimate(out temp, out humid, out transformer);
            Assert.Equal(25, temp.Value);
            Assert.Equal(40, temp.Warn);
            Assert.Equal(50, temp.Crit);
            Assert.Equal(Xvu.ClimateStatus.Ok, temp.Status);
            Assert.Equal(Xvu.ClimateStatus.Warn, humid.Status);
            Assert.Equal(30, transformer.Value);
        }

        [Fact]
        public void ClimateAtItsCriticalLimitThrows()
        {
            // The transformer reading equals its critical limit of 80, and ReadClimate already
            // throws XvuClimateCritException at that value. The reading is restored to 30, the
            // transformer value ConfiguresTheXvuAndKeepsItsMemory expects.
            crb.Climate["ttemp"][0] = 80;
            try
            {
                Xvu.ClimateData temp, humid, transformer;
                var e = Assert.Throws<XvuClimateCritException>(() => delta.Xvu.ReadClimate(out temp, out humid, out transformer));
                Assert.Equal("Climate data for Transformer 80.00 °C is above critical limit 80.00 °C.", e.Message);
            }
            finally
            {
                crb.Climate["ttemp"][0] = 30;
            }
        }

        [Fact]
        public void UnknownOrMissingXvuIsReported()
        {
            // Each module state gives its own UnknownCalboxException message: an unrecognised
            // config byte, an absent module, then outdated firmware. Each flag is cleared before
            // the next is set, so only one cause applies at a time; SetConfig(null) is refused
            // with the same exception type.
            crb.Config = 0xb5;
            Assert.Equal("HVU or calibration box has not been configured.", Assert.Throws<UnknownCalboxException>(() => delta.Xvu.GetConfig()).Message);
            crb.Absent = true;
            Assert.Equal("No HVU or calibration box found.", Assert.Throws<UnknownCalboxException>(() => delta.Xvu.GetConfig()).Message);
            crb.Absent = false;
            crb.Outdated = true;
            Assert.Equal("HVU or calibration box firmware is out of date.", Assert.Throws<UnknownCalboxException>(() => delta.Xvu.GetConfig()).Message);
            crb.Outdated = false;
            crb.Config = 0xa0;
            Assert.Throws<UnknownCalboxException>(() => delta.Xvu.SetConfig(null));
        }

        [Fact]
        public void ChecksInterlockAndTripAndKeepsTheControlBoxSerial()
        {
            // The "Interlock" entry makes HasInterlock return true, and "interlock_btn1" sets only
            // the btn1 flag.
            unit.Status = new List<string> { "Interlock", "interlock_btn1" };
            bool btn0, btn1, beacon;
            Assert.True(delta.HasInterlock(out btn0, out btn1, out beacon));
            Assert.False(btn0);
            Assert.True(btn1);
            Assert.False(beacon);
            // InvStatus holds space-separated words; "ok " with no "trip" lets CheckInvTrip pass.
            unit.InvStatus = "ok ";
            delta.CheckInvTrip();

            delta.SetControlBoxSerial("A12");
            Assert.Equal("A12", delta.GetControlBoxSerial());
            Assert.Equal("ControlBox serial number: A12", delta.GetControlSerialString());
        }

        [Fact]
        public void TripWithAndWithoutInterlock()
        {
            unit.Status = new List<string> { "interlock_beacon" };
            bool btn0, btn1, beacon;
            Assert.False(delta.HasInterlock(out btn0, out btn1, out beacon));
            Assert.True(beacon);

            // "trip" with "interlock" throws DeltaInterlockException, "trip" alone throws a plain
            // NonFatalException "Inverter tripped.", and "interlock" alone does not throw, so only
            // the trip word makes CheckInvTrip fail.
            unit.InvStatus = "trip interlock ";
            Assert.Throws<DeltaInterlockException>(() => delta.CheckInvTrip());
            unit.InvStatus = "trip ";
            var tripped = Assert.ThrowsAny<NonFatalException>(() => delta.CheckInvTrip());
            Assert.IsNotType<DeltaInterlockException>(tripped);
            Assert.Equal("Inverter tripped.", tripped.Message);
            unit.InvStatus = "interlock ";
            delta.CheckInvTrip();
        }

        [Fact]
        public void KeepsCal4000AndHvuDataInTheXvu()
        {
            // Config 0xa1 marks a calibration box, and the defaults saved into its empty memory
            // give R3 820 and TR 1.
            crb.Config = 0xa1;
            crb.Memory = new byte[0];
            delta.Xvu.SaveDefaultXml();
            var box = new DeltaCalbox(delta);
            box.Load();
            Assert.Equal(820, DeltaCalbox.R3.Value);
            Assert.Equal(1, box.TR);
            // R3 is static on DeltaCalbox, so it is zeroed before the second Load to show that the
            // saved 821.5 comes from the module.
            DeltaCalbox.R3.Value = 821.5;
            box.TR = 2;
            Assert.True(box.Save());
            DeltaCalbox.R3.Value = 0;
            var again = new DeltaCalbox(delta);
            again.Load();
            Assert.Equal(821.5, DeltaCalbox.R3.Value);
            Assert.Equal(2, again.TR);

            crb.Config = 0xa0;
            crb.Memory = new byte[0];
            // With config 0xa0 and empty memory, a DeltaHvu can save without loading first, and a
            // new instance reads TR 3 back.
            Assert.True(new DeltaHvu(delta) { TR = 3 }.Save());
            var hvu = new DeltaHvu(delta);
            hvu.Load();
            Assert.Equal(3, hvu.TR);

            // Data that fails its checksum is not replaced by a save.
            crb.Memory = Encoding.UTF8.GetBytes("<Calibration><!--?--></Calibration>");
            // The corrupt bytes are saved over once as HVU and once as calibration box by
            // switching the config byte between the two saves.
            crb.Memory[17] = 0xff;
            byte[] kept = crb.Memory;
            Assert.ThrowsAny<Exception>(() => new DeltaHvu(delta).Save());
            crb.Config = 0xa1;
            Assert.ThrowsAny<Exception>(() => new DeltaCalbox(delta).Save());
            Assert.Same(kept, crb.Memory);
        }

        [Fact]
        public void CalboxOfTheWrongKindIsRefused()
        {
            crb.Config = 0xa0;
            // Each class checks the config byte before touching data: DeltaCalbox refuses 0xa0 on
            // Load and DeltaHvu refuses 0xa1 on Save.
            Assert.Equal("Device connected is not a calibration box.", Assert.Throws<UnknownCalboxException>(() => new DeltaCalbox(delta).Load()).Message);
            crb.Config = 0xa1;
            Assert.Equal("Device connected is not a High Voltage Unit.", Assert.Throws<UnknownCalboxException>(() => new DeltaHvu(delta).Save()).Message);
            // A calibration document with no calibration box data fails validation with
            // CalibrationBoxException.
            delta.Xvu.WriteCalibration("<Calibration/>");
            var box = new DeltaCalbox(delta);
            Assert.Equal("Calibration box data is not valid.", Assert.Throws<CalibrationBoxException>(() => box.Load()).Message);
            // A failed load is not kept, so the next one reads the unit again.
            crb.Memory = new byte[0];
            delta.Xvu.SaveDefaultXml();
            DeltaCalbox.R3.Value = 0;
            box.Load();
            Assert.Equal(820, DeltaCalbox.R3.Value);

            crb.Config = 0xa0;
            var hvu = new DeltaHvu(delta);
            // The memory still holds calibration box defaults, which the HVU cannot load; a
            // document with Transformer/TR then lets it load TR 4.
            Assert.ThrowsAny<Exception>(() => hvu.Load());
            delta.Xvu.WriteCalibration("<Calibration><Transformer><TR>4</TR></Transformer></Calibration>");
            hvu.Load();
            Assert.Equal(4, hvu.TR);
        }
    }
}
