/*
 * Parses one comma-separated measurement reply into a frequency, a sample count and four
 * per-channel records, each holding DC bits and a complex value. Two reply layouts are accepted,
 * told apart by their field count, and any parse failure becomes a NonFatalException.
 */
using System;
using MixCommon;
using System.Globalization;

namespace MixHardware
{
    public class MeasResults
    {
        /// <summary>
        /// Fixed channel count, so the indexer throws for any index outside 0 to 3.
        /// </summary>
        const int channels = 4;

        public Double Freq { get; set; }
        public Int32 Samples { get; set; }
        Data[] data = new Data[channels];
        public Data this[int i] { get { return data[i]; } }

        public MeasResults(String rawdata)
        {
            for (int i = 0; i < channels; i++) data[i] = new Data(i);

            try
            {
                // Fields are frequency, samples, four DC values, then four complex values, given
                // either as four x+yi fields (10 in all) or as four real/imaginary pairs (14 in
                // all); with 14 fields, channel 1 uses fields 8 and 9.
                String[] elems = rawdata.Split(',');
                Freq = Double.Parse(elems[0], CultureInfo.InvariantCulture);
                Samples = Int32.Parse(elems[1], CultureInfo.InvariantCulture);
                data[0].DcBits = Double.Parse(elems[2], CultureInfo.InvariantCulture);
                data[1].DcBits = Double.Parse(elems[3], CultureInfo.InvariantCulture);
                data[2].DcBits = Double.Parse(elems[4], CultureInfo.InvariantCulture);
                data[3].DcBits = Double.Parse(elems[5], CultureInfo.InvariantCulture);
                // The field count alone picks the layout.
                if (elems.Length == 10)
                {
                    // hw 0.xx.xx complex elements as a single parameter (x+yi)
                    data[0].U = Complex.Parse(elems[6]);
                    data[1].U = Complex.Parse(elems[7]);
                    data[2].U = Complex.Parse(elems[8]);
                    data[3].U = Complex.Parse(elems[9]);
                }
                else if (elems.Length == 14)
                {
                    // hw 1.xx.xx complex elements as two individual parameters with real+imag
                    data[0].U = new Complex(Double.Parse(elems[6], CultureInfo.InvariantCulture), Double.Parse(elems[7], CultureInfo.InvariantCulture));
                    data[1].U = new Complex(Double.Parse(elems[8], CultureInfo.InvariantCulture), Double.Parse(elems[9], CultureInfo.InvariantCulture));
                    data[2].U = new Complex(Double.Parse(elems[10], CultureInfo.InvariantCulture), Double.Parse(elems[11], CultureInfo.InvariantCulture));
                    data[3].U = new Complex(Double.Parse(elems[12], CultureInfo.InvariantCulture), Double.Parse(elems[13], CultureInfo.InvariantCulture));
                }
                else throw new Exception();
            }
            catch (Exception)
            {
                // The original exception, such as an index or format error, is discarded, and only
                // this generic message reaches the caller.
                throw new NonFatalException("An error occurred when parsing data from instrument.");
            }
        }

        public class Data
        {
            public Data(int channel) { Channel = channel; }

            public Double DcBits { get; set; }
            public Complex U { get; set; }
            public int Channel { get; private set; }
        }
    }
}
