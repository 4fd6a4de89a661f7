/*
 * Checks two parsers on fixed input: XmlMerge.Merge, which adds default N and V nodes into a
 * document, and the MeasResults reply parser.
 */
using System.Xml;
using MixCommon;
using Xunit;

namespace MixHardware.Tests
{
    public class ParsingTests
    {
        /// <summary>
        /// A null text gives an empty XmlDocument, and merging into it yields exactly the defaults.
        /// </summary>
        private static XmlDocument Xml(string text)
        {
            var doc = new XmlDocument();
            if (text != null)
                doc.LoadXml(text);
            return doc;
        }

        [Fact]
        public void MergeAddsMissingDefaultsAndOverwritesOnlyWhenAsked()
        {
            const string defaults = "<Calibration><N n=\"A\"><V n=\"x\">9</V><V n=\"y\">2</V></N><N n=\"B\"><V n=\"z\">3</V></N></Calibration>";
            const string doc = "<Calibration><N n=\"A\"><V n=\"x\">1</V></N><Keep /></Calibration>";

            // Without overwrite, x keeps 1, the missing y is added inside A, and the missing node
            // B is appended after Keep; with overwrite, x takes the default 9.
            Assert.Equal("<Calibration><N n=\"A\"><V n=\"x\">1</V><V n=\"y\">2</V></N><Keep /><N n=\"B\"><V n=\"z\">3</V></N></Calibration>",
                XmlMerge.Merge(Xml(doc), Xml(defaults), false).OuterXml);
            Assert.Equal("<Calibration><N n=\"A\"><V n=\"x\">9</V><V n=\"y\">2</V></N><Keep /><N n=\"B\"><V n=\"z\">3</V></N></Calibration>",
                XmlMerge.Merge(Xml(doc), Xml(defaults), true).OuterXml);
            Assert.Equal(defaults, XmlMerge.Merge(Xml(null), Xml(defaults), false).OuterXml);
        }

        [Fact]
        public void MeasurementRepliesOfAnotherShapeAreRefused()
        {
            // "-1-1E-2i" gives imaginary -0.01 and "2E+2+3.5i" gives real 200, so signs inside
            // exponents are not taken as the split between parts. A "j" suffix is refused, and so
            // are plain numbers in place of four complex values.
            var results = new MeasResults("50,100,1,2,3,4,1.5e-3-2i,0+0i,-1-1E-2i,2E+2+3.5i");
            Assert.Equal(-0.01, results[2].U.Imaginary);
            Assert.Equal(200, results[3].U.Real);
            Assert.Throws<NonFatalException>(() => new MeasResults("50,100,1,2,3,4,1+2j,0+0i,1+1i,2+3i"));
            Assert.Throws<NonFatalException>(() => new MeasResults("50,100,1,2,3,4,1,2,3,4,5,6"));
        }
    }
}
