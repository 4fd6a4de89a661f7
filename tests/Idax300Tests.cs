/*
 * Tests Idax300Instrument on two fixtures: Idax300Unit with firmware "2.0-600", and OldIdax300Unit
 * with firmware "2.0-98", whose unit refuses the identity request. The first class also checks
 * Idax300Calbox, which keeps Cal300 resistor data in a given file, in the shared data folder's
 * IdaxCalbox.xml and in a calibration document. The "Data folder" collection makes classes that
 * use that shared file run one after another. The older unit shows how the instrument falls back
 * when a reply or a feature is missing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using MixCommon;
using MixHardware.Calbox;
using MixHardware.Idax300;
using MixHardware.Stubs;
using Xunit;

namespace MixHardware.Tests
{
    [Collection("Data folder")]
    public class Idax300Tests : IClassFixture<Idax300Unit>
    {
        private readonly InstrumentStandIn unit;
        private readonly Idax300Instrument idax;

        public Idax300Tests(Idax300Unit opened)
        {
            unit = opened.Unit;
            idax = opened.Instrument;
        }

        [Fact]
        public void ReadsTheSerialAndDateFromTheCalibrationDocument()
        {
            // The serial comes from System/SerialNr, and the date and time come from separate Date
            // and Time values under the Calibration node.
            unit.StoreFile(0, "<Calibration><N n=\"Calibration\"><V n=\"Date\">2025-11-02</V><V n=\"Time\">08:15:00</V></N>"
                + "<N n=\"System\"><V n=\"SerialNr\">SN42</V></N></Calibration>");
            idax.ReadCalibrationData();
            Assert.Equal("SN42", idax.SerialNumber);
            Assert.Equal(new DateTime(2025, 11, 2, 8, 15, 0), idax.CalibrateDate);

            // A document whose root is not Calibration is replaced by an empty Calibration
            // document.
            unit.StoreFile(0, "<Other/>");
            idax.ReadCalibrationData();
            Assert.Equal("<Calibration />", idax.CalibrationDoc.DocumentElement.OuterXml);
        }

        [Fact]
        public void VaxIsItsXvuAndItHasNoAmx()
        {
            Module vax = unit.Modules["vax"];
            // On this instrument the Xvu is the "vax" module, and an AMX update is refused with
            // NotSupportedException.
            idax.Xvu.SetSerial("V9");
            Assert.Equal("VAX serial number: V9", idax.Xvu.GetSerialString());
            vax.Memory = new byte[0];
            idax.Xvu.SaveDefaultXml();
            Assert.Contains("<Calibration />", Encoding.UTF8.GetString(vax.Memory));
            Assert.Throws<NotSupportedException>(() => idax.AmxUpdate(new MemoryStream(), new BackgroundWorker()));
        }

        /// <summary>
        /// The path that Idax300Calbox.Save() with no argument writes to; it is deleted in finally
        /// so the shared data folder is left as it was found.
        /// </summary>
        private static string DefaultFile
        {
            get { return MixPath.CommonDataDirectory + "IdaxCalbox.xml"; }
        }

        [Fact]
        public void KeepsCal300DataInAFileAndTheCalibrationDocument()
        {
            // R1 and R8 are static on Idax300Calbox, so they are zeroed and Serial is nulled
            // before Load to show that the file supplies them.
            var box = new Idax300Calbox(idax) { Serial = "C300-1" };
            Idax300Calbox.R1.Value = 100.2;
            Idax300Calbox.R8.Value = 1.01e9;
            string file = Path.GetTempFileName();
            box.Save(file);
            Idax300Calbox.R1.Value = 0;
            box.Serial = null;
            box.Load(file);
            Assert.Equal(100.2, Idax300Calbox.R1.Value);
            Assert.Equal(1.01e9, Idax300Calbox.R8.Value);
            Assert.Equal("C300-1", box.Serial);
            File.Delete(file);

            try
            {
                Assert.True(box.Save());
                Assert.True(box.DefaultFileExists());
                Idax300Calbox.R1.Value = 0;
                box.Load();
                Assert.Equal(100.2, Idax300Calbox.R1.Value);
            }
            finally
            {
                File.Delete(DefaultFile);
            }

            var doc = new XmlDocument();
            doc.LoadXml("<Calibration/>");
            // CreateXml runs twice to check that it replaces the Calbox node instead of adding a
            // second one; values are written in exponent form, so 100.2 becomes "1.002000e+002".
            box.CreateXml(doc);
            box.CreateXml(doc);
            XmlNodeList calbox = doc.SelectNodes("/Calibration/N[@n='Calibration']/N[@n='Calbox']");
            Assert.Equal(1, calbox.Count);
            Assert.Equal("C300-1", calbox[0].SelectSingleNode("V[@n='Serial']").InnerText);
            Assert.Equal("1.002000e+002", calbox[0].SelectSingleNode("V[@n='R1']").InnerText);
        }

        [Fact]
        public void BadCal300FileIsRefused()
        {
            string file = Path.GetTempFileName();
            // R1's Real value "abc" is not a number, so Load fails with an IOException whose
            // message begins with the fixed text.
            File.WriteAllText(file, "<Calbox><Serial>X</Serial><Resistance name=\"R1\"><Nominal>100</Nominal><Real>abc</Real></Resistance></Calbox>");
            var e = Assert.Throws<IOException>(() => new Idax300Calbox(idax).Load(file));
            Assert.StartsWith("Could not open calibration box data file.", e.Message);
            File.Delete(file);
        }
    }

    public class OldIdax300Tests : IClassFixture<OldIdax300Unit>
    {
        private readonly InstrumentStandIn unit;
        private readonly Idax300Instrument idax;

        public OldIdax300Tests(OldIdax300Unit opened)
        {
            unit = opened.Unit;
            idax = opened.Instrument;
        }

        [Fact]
        public void FallsBackToTheBuildNumberAndRefusesNewerFeatures()
        {
            IdaxPlatform.InstrumentEnum model;
            // With the identity request refused, the version is taken from the build number,
            // 2.0.98.
            Assert.Equal(new Version(2, 0, 98), idax.GetVersion(out model));
            Assert.Equal(IdaxPlatform.InstrumentEnum.Idax300, model);

            unit.Received.Clear();
            // The serial feature needs 2.0.517, so the version check throws before any
            // "#sys.getxvuserial?" request is sent.
            var e = Assert.Throws<IdaxIncompatibleException>(() => idax.Xvu.GetSerial());
            Assert.Equal("This feature requires device configuration version 2.0.517. Device configuration version 2.0.98 was found.", e.Message);
            Assert.DoesNotContain("#sys.getxvuserial?", unit.Received);
        }

        [Fact]
        public void MeasuresUnderMeasInTheTokenFormat()
        {
            // In the token format the measurement is read with "#meas.meas?"; the negative and
            // large-exponent values check that they survive parsing unchanged.
            unit.TokenFormat = true;
            unit.Real[1] = -1.5e-7;
            unit.Imaginary[2] = -2.5e12;
            MeasResults results = idax.DspMeas(1);
            Assert.Contains("#meas.meas?", unit.Received);
            for (int i = 0; i < IdaxPlatform.Channels; i++)
            {
                Assert.Equal(unit.Real[i], results[i].U.Real);
                Assert.Equal(unit.Imaginary[i], results[i].U.Imaginary);
            }
        }

        [Fact]
        public void SkipsTheFileChecksumOnFirmwareWithoutIt()
        {
            // The file is stored with its checksum and then changed, yet this firmware reads it
            // back without an MD5 error, and a full read leaves EeData null.
            unit.StoreFile(1, "stored");
            unit.Files[1] = "flipped";
            Assert.Equal("flipped", idax.ReadFlash(1));
            Assert.Null(idax.ReadFlash(true, false).EeData);
        }
    }
}
