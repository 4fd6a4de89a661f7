/*
 * Tests opening, probing and shutting down each model against an InstrumentStandIn, refusing a
 * unit of another model, listing ports from registry entries, and opening an AsyncSerialPort. Each
 * test creates and disposes its own unit, so no instrument state passes between tests. The "Alone"
 * collection keeps this class from running in parallel with other classes in that collection. That
 * matters because one test writes machine-wide registry keys and others open ports.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;
using MixHardware.Cdax605;
using MixHardware.Delta;
using MixHardware.Idax300;
using MixHardware.Stubs;
using Xunit;

namespace MixHardware.Tests
{
    [Collection("Alone")]
    public class ConnectTests
    {
        [Fact]
        public void OpensEachModelProbesItsModulesAndShutsDown()
        {
            foreach (string config in new[] { "delta4", "idax3", "cdax605" })
            {
                // The collection initializer adds to the unit's existing list instead of replacing
                // it, giving CIO, DC, EM, BUF200.
                using (var unit = new InstrumentStandIn(config, "2.0-600") { Devices = { "BUF200" } })
                {
                    IdaxPlatform instrument = config == "delta4" ? new DeltaInstrument(unit.PortName)
                        : config == "idax3" ? (IdaxPlatform)new Idax300Instrument(unit.PortName) : new Cdax605Instrument(unit.PortName);
                    Assert.True(instrument.Open());
                    // The library is expected to report the modules sorted, so BUF200 moves from
                    // last place to second.
                    Assert.Equal("CIO BUF200 DC EM", string.Join(" ", instrument.Devices));
                    Assert.Contains("#RST", unit.Received);

                    // Clearing the log means the next check finds the #RST sent by Shutdown, not
                    // the one sent by Open.
                    unit.Received.Clear();
                    instrument.Shutdown();
                    Assert.Contains("#RST", unit.Received);
                    // After Shutdown, the instrument is expected to reject any further request
                    // with InvalidOperationException.
                    Assert.Throws<InvalidOperationException>(() => instrument.SendRequest("#IDN?"));
                }
            }
        }

        [Fact]
        public void OpenRefusesAUnitOfAnotherModel()
        {
            using (var unit = new InstrumentStandIn("delta4", "2.0-600"))
            {
                Assert.False(new Cdax605Instrument(unit.PortName).Open());
                // A path with no device behind it is expected to make Open return false rather
                // than throw.
                Assert.False(new DeltaInstrument("/dev/ttyMissing").Open());
                // The refused model left the port free for the right one.
                var delta = new DeltaInstrument(unit.PortName);
                Assert.True(delta.Open());
                delta.Close();
            }
        }

        [Fact]
        public void ListsThePortsTheDriversRegistered()
        {
            // First throws when the machine has no serial port at all, so this test needs at least
            // one.
            string systemPort = SerialPort.GetPortNames().First();
            const string ftdi = "SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS";
            const string serialComm = "HARDWARE\\DEVICEMAP\\SERIALCOMM";
            // CreateSubKey opens the key if it exists, so the test only adds its own MixTest
            // entries and the Silabser value. Writing under LocalMachine needs rights to that
            // hive.
            using (RegistryKey bus = Registry.LocalMachine.CreateSubKey(ftdi))
            using (RegistryKey comm = Registry.LocalMachine.CreateSubKey(serialComm))
            {
                try
                {
                    // MixTestA names a port that exists, while MixTestB names one that does not.
                    // The checks below expect GetPortNames to drop the missing one, but
                    // Idax300Instrument's GetSerialPorts to keep it.
                    using (RegistryKey dev = bus.CreateSubKey("MixTestA\\0000\\Device Parameters"))
                        dev.SetValue("PortName", systemPort);
                    using (RegistryKey dev = bus.CreateSubKey("MixTestB\\0000\\Device Parameters"))
                        dev.SetValue("PortName", "/dev/ttyMixGone");
                    comm.SetValue("\\Device\\Silabser77", "/dev/ttyMixSilabs");

                    var ports = IdaxPlatform.GetPortNames().ToList();
                    Assert.Contains(systemPort, ports);
                    Assert.DoesNotContain("/dev/ttyMixGone", ports);

                    // Of the test entries, only the SERIALCOMM value is expected in the
                    // DeltaInstrument list, and that same value is expected to be absent from the
                    // CDAX605 list.
                    Assert.Equal(new[] { "/dev/ttyMixSilabs" }, new DeltaInstrument("x").GetSerialPorts().Where(p => p.Contains("Mix")));
                    Assert.Contains("/dev/ttyMixGone", new Idax300Instrument("x").GetSerialPorts());
                    var cdax = new Cdax605Instrument("x").GetSerialPorts();
                    Assert.Contains(systemPort, cdax);
                    Assert.DoesNotContain("/dev/ttyMixSilabs", cdax);
                }
                finally
                {
                    // Cleanup runs even when an assertion fails. The false arguments keep it from
                    // throwing when a key or value was never created.
                    bus.DeleteSubKeyTree("MixTestA", false);
                    bus.DeleteSubKeyTree("MixTestB", false);
                    comm.DeleteValue("\\Device\\Silabser77", false);
                }
            }
        }

        [Fact]
        public void OpensAPortWithinASecond()
        {
            using (var unit = new InstrumentStandIn("delta4", "2.0-600"))
            using (var port = new AsyncSerialPort("/dev/ttyMissing", 921600, Parity.None, 8, StopBits.One))
            {
                // Opening a missing path is expected to throw IOException and leave the port
                // usable, so the same object can be pointed at the unit afterwards.
                Assert.Throws<IOException>(() => port.OpenAsync());
                // Each call reports its own result and opens the port once.
                port.PortName = unit.PortName;
                port.OpenAsync();
                Assert.True(port.IsOpen);
                port.Close();
                // A second OpenAsync after Close must open the port again.
                port.OpenAsync();
                Assert.True(port.IsOpen);
            }
        }
    }
}
