// Runs the instrument stand-in as a program: prints its port, then serves until it is stopped.
// Arguments: the model (delta4, idax3 or cdax605) and the firmware ("2.0-600").
using System;
using System.Threading;

namespace MixHardware.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var unit = new InstrumentStandIn(args.Length > 0 ? args[0] : "delta4", args.Length > 1 ? args[1] : "2.0-600");
            unit.StoreFile(0, "<?xml version=\"1.0\"?>\r\n<Calibration><N n=\"Calibration\"><V n=\"Date\">2026-01-15</V>"
                + "<V n=\"Time\">10:30:00</V></N><N n=\"System\"><V n=\"SerialNr\">SN1001</V></N></Calibration>");
            Console.WriteLine(unit.PortName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
