/*
 * Tests restarting a Delta instrument, loading S-records through its bootloader, and restoring the
 * read timeout after failed timed requests. The class has its own DeltaUnit fixture, so its
 * restarts do not touch the unit DeltaTests uses.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using MixHardware.Stubs;
using Xunit;

namespace MixHardware.Tests
{
    public class RestartTests : IClassFixture<DeltaUnit>
    {
        /// <summary>
        /// Five records, one per line; the test expects the unit to receive each of them.
        /// </summary>
        private const string Records = "S00F000068656C6C6F202020202000003C\n"
            + "S11F00007C0802A6900100049421FFF07C6C1B787C8C23783C6000003863000026\n"
            + "S111003848656C6C6F20776F726C642E0A0042\nS5030003F9\nS9030000FC\n";

        private readonly InstrumentStandIn unit;
        private readonly IdaxPlatform delta;

        public RestartTests(DeltaUnit opened)
        {
            unit = opened.Unit;
            delta = opened.Instrument;
        }

        [Fact]
        public void RestartsAndLoadsFirmwareThroughTheBootloader()
        {
            delta.Restart();
            delta.WaitForRestart();

            var progress = new List<int>();
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
            delta.BootloaderSRecord(new MemoryStream(Encoding.ASCII.GetBytes(Records)), IdaxPlatform.SRecType.Fw, worker);
            Assert.Equal("firmware", unit.BootMode);
            // The unit records one load per record, and the final progress report is 1000.
            Assert.Equal(5, unit.Loaded.Count);
            Assert.Equal(1000, progress[progress.Count - 1]);

            string file = Path.GetTempFileName();
            File.WriteAllText(file, Records);
            // The file-path overload sends the same records and puts the unit into fpga mode
            // instead of firmware mode.
            delta.BootloaderSRecord(file, IdaxPlatform.SRecType.Fpga, worker);
            Assert.Equal("fpga", unit.BootMode);
            File.Delete(file);
        }

        [Fact]
        public void RestartAndFailedTimedRequestsPutTheReadTimeoutBack()
        {
            delta.Restart();
            delta.WaitForRestart();
            unit.Silent = true;
            try
            {
                // After each failed request with a 100 ms timeout, a plain request must still wait
                // at least 1000 ms before failing, which shows the short timeout was not left in
                // place.
                AssertNextRequestWaitsTheUsualTimeout();
                string reply;
                Assert.Throws<NonFatalException>(() => delta.SendRequest("#IDN?", out reply, 100));
                AssertNextRequestWaitsTheUsualTimeout();
                List<string> lines;
                Assert.Throws<NonFatalException>(() => delta.SendRequest("#IDN?", out lines, 100));
                AssertNextRequestWaitsTheUsualTimeout();
            }
            finally
            {
                unit.Silent = false;
            }
        }

        private void AssertNextRequestWaitsTheUsualTimeout()
        {
            var clock = Stopwatch.StartNew();
            Assert.Throws<NonFatalException>(() => delta.SendRequest("#IDN?"));
            // The elapsed time is passed as the failure message, so a wait that was too short
            // shows how long it lasted.
            Assert.True(clock.ElapsedMilliseconds >= 1000, clock.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void CancelWaitEndsTheWaitForARestart()
        {
            // Calling CancelWait from another thread after 300 ms ends WaitForRestart with
            // IdaxTimeoutException instead of a full wait.
            new Thread(() => { Thread.Sleep(300); delta.CancelWait(); }).Start();
            Assert.Throws<IdaxTimeoutException>(() => delta.WaitForRestart());
        }
    }
}
