/*
 * Tries the port as a DeltaInstrument, then an Idax300Instrument, then a Cdax605Instrument, and
 * reads only the first one whose Open returns true. For that one it prints the model, firmware,
 * modules, calibration time and one measurement for every channel, then shuts it down. The exit
 * code gives the outcome: 2 for a wrong argument count, 0 after a unit was read, and 1 when no
 * model opened.
 */
using System;
using MixHardware;
using MixHardware.Cdax605;
using MixHardware.Delta;
using MixHardware.Idax300;

namespace Example
{
    /// <summary>
    /// Opens the instrument on the given port as each model in turn, then prints what it reports.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe <port>");
                return 2;
            }

            // The array order is the probing order, because the loop returns at the end of its
            // first successful pass and never reaches a later model.
            IdaxPlatform[] models = { new DeltaInstrument(args[0]), new Idax300Instrument(args[0]), new Cdax605Instrument(args[0]) };
            foreach (IdaxPlatform instrument in models)
            {
                if (!instrument.Open())
                    continue;

                Console.WriteLine("Model: " + instrument.Name);
                Console.WriteLine("Firmware: " + instrument.GetVersion());
                Console.WriteLine("Modules: " + string.Join(", ", instrument.Devices));
                instrument.ReadCalibrationData();
                Console.WriteLine("Calibrated: " + instrument.CalibrateDate.ToString("yyyy-MM-dd HH:mm:ss"));
                MeasResults results = instrument.DspMeas(0.5);
                Console.WriteLine("Frequency: {0} Hz, {1} samples", results.Freq, results.Samples);
                for (int i = 0; i < IdaxPlatform.Channels; i++)
                {
                    // The two-section format gives the imaginary part its own sign. For example,
                    // 0.1 prints as "+0.1" and -0.05 as "-0.05", so the line reads "U = 1+0.1i".
                    // With no third section, zero takes the first section and prints "+0".
                    Console.WriteLine("Channel {0}: DC {1}, U = {2}{3:+0.######;-0.######}i", i, results[i].DcBits,
                        results[i].U.Real, results[i].U.Imaginary);
                }
                instrument.Shutdown();
                return 0;
            }

            Console.WriteLine("No instrument on " + args[0]);
            return 1;
        }
    }
}
