/*
 * Checks one CDAX605 instrument that the Cdax605Unit fixture opens once for the whole class, so
 * every test sees and changes the same unit and instrument. The tests flip the unit's switches and
 * read its Received log to see which requests the library sent. They clear that log before the
 * calls they check. The "Data folder" collection keeps these tests from running in parallel with
 * other classes of that collection, because the box test writes into the shared data folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using MixCommon;
using MixHardware.Cdax605;
using MixHardware.Stubs;
using Xunit;

namespace MixHardware.Tests
{
    [Collection("Data folder")]
    public class Cdax605Tests : IClassFixture<Cdax605Unit>
    {
        private readonly InstrumentStandIn unit;
        private readonly Cdax605Instrument cdax;

        /// <summary>
        /// xUnit builds the fixture once and hands the same instance to each test, so any switch a
        /// test changes must be set back.
        /// </summary>
        public Cdax605Tests(Cdax605Unit opened)
        {
            unit = opened.Unit;
            cdax = opened.Instrument;
        }

        [Fact]
        public void AnswersItsOwnCalls()
        {
            Assert.True(cdax.IsAlive());
            unit.Silent = true;
            // Silent makes the unit read requests but answer none. It is cleared right after,
            // because the following calls and the other tests expect replies.
            Assert.False(cdax.IsAlive());
            unit.Silent = false;
            cdax.SetControlBoxSerial("CX-5");
            Assert.Equal("CX-5", cdax.GetControlBoxSerial());
            // Clearing the log here makes Take(2) look only at what Reset sends: first the stop
            // request, then #RST.
            unit.Received.Clear();
            Assert.True(cdax.Reset());
            Assert.Equal(new[] { "#cdax605.stop", "#RST" }, unit.Received.Take(2));

            var doc = new XmlDocument();
            // The document holds an older Date under TimeStamp. The checks below expect the write
            // to replace it with the given day, add the time, and leave only one Date in the
            // document.
            doc.LoadXml("<Calibration><N n=\"System\"><V n=\"SerialNr\">CX-5</V></N><TimeStamp><Date>2001-01-01</Date></TimeStamp></Calibration>");
            cdax.WriteCalibrationData(doc, new DateTime(2026, 3, 5, 14, 7, 9));
            Assert.Equal("CX-5", cdax.SerialNumber);
            Assert.Equal("2026-03-05", cdax.CalibrationDoc.SelectSingleNode("/Calibration/TimeStamp/Date").InnerText);
            Assert.Equal("14:07:09", cdax.CalibrationDoc.SelectSingleNode("/Calibration/TimeStamp/Time").InnerText);
            Assert.Equal(1, cdax.CalibrationDoc.SelectNodes("//Date").Count);
            Assert.Equal(new DateTime(2026, 3, 5, 14, 7, 9), cdax.CalibrateDate);
        }

        [Fact]
        public void UpdatesBothAmxModules()
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            string file = Path.GetTempFileName();
            // This is a single S9 termination record. Its count byte 03 equals the three bytes
            // after it, and 03+00+00+FC = FF, so its checksum holds.
            File.WriteAllText(file, "S9030000FC\n");
            unit.Received.Clear();
            Assert.Equal(string.Empty, cdax.AmxUpdate(file, worker));
            Assert.Equal(string.Empty, cdax.AmxUpdate(new MemoryStream(File.ReadAllBytes(file)), worker));
            // Each AmxUpdate call is expected to upgrade amx and then amx2, so the path call and
            // the stream call together give four requests in this order.
            Assert.Equal(new[] { "#amx.fwupgrade", "#amx2.fwupgrade", "#amx.fwupgrade", "#amx2.fwupgrade" },
                unit.Received.Where(r => r.EndsWith("fwupgrade")));
            File.Delete(file);
        }

        [Fact]
        public void NamesItsBoxAndLooksForTheDefaultFile()
        {
            var box = new Cdax605Calbox(cdax);
            Assert.Equal("CDAX 605", box.Name);
            // CommonDataDirectory already ends with a separator, so plain concatenation names a
            // file inside the folder.
            string file = MixPath.CommonDataDirectory + "IdaxCalbox.xml";
            // The shared data folder may not exist yet on a fresh machine.
            Directory.CreateDirectory(MixPath.CommonDataDirectory);
            File.WriteAllText(file, "<Calbox/>");
            Assert.True(box.DefaultFileExists());
            File.Delete(file);
            Assert.False(box.DefaultFileExists());
        }
    }
}
