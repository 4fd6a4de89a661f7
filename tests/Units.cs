using System;
using MixCommon;
using MixHardware.Cdax605;
using MixHardware.Delta;
using MixHardware.Idax300;
using MixHardware.Stubs;
using Xunit;

namespace MixHardware.Tests
{
    /// <summary>A stand-in unit and an instrument opened on its port, shared by a test class.</summary>
    public abstract class Opened<T> : IDisposable where T : IdaxPlatform
    {
        public readonly InstrumentStandIn Unit;
        public readonly T Instrument;

        protected Opened(string config, string firmware, bool refusesIdn = false)
        {
            Unit = new InstrumentStandIn(config, firmware) { RefusesIdn = refusesIdn };
            Instrument = (T)Activator.CreateInstance(typeof(T), Unit.PortName, (IConsole)null);
            Assert.True(Instrument.Open());
        }

        public void Dispose()
        {
            Instrument.Close();
            Unit.Dispose();
        }
    }

    public class DeltaUnit : Opened<DeltaInstrument> { public DeltaUnit() : base("delta4", "2.0-600") { } }
    public class Idax300Unit : Opened<Idax300Instrument> { public Idax300Unit() : base("idax3", "2.0-600") { } }
    public class OldIdax300Unit : Opened<Idax300Instrument> { public OldIdax300Unit() : base("idax3", "2.0-98", true) { } }
    public class Cdax605Unit : Opened<Cdax605Instrument> { public Cdax605Unit() : base("cdax605", "2.0-600") { } }

    /// <summary>The classes that use the shared data folder's IdaxCalbox.xml run one after the other.</summary>
    [CollectionDefinition("Data folder")]
    public class DataFolder { }

    /// <summary>Runs after the others and alone: AsyncSerialPort opens on a pool thread, which busy
    /// parallel tests can keep waiting past its one second.</summary>
    [CollectionDefinition("Alone", DisableParallelization = true)]
    public class Alone { }
}
