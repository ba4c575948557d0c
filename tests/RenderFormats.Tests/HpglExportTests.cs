using Xunit;
using static RenderFormats.Tests.Exported;

namespace RenderFormats.Tests
{
    public class HpglExportTests
    {
        [Fact]
        public void ExampleDrawingIsWrittenInPlotterUnitsOfThePaper()
        {
            string hpgl = HpglOf();

            Assert.StartsWith("IN;IP;SC;SP1;PU;PA,0,0;PW0;", hpgl);
            Assert.EndsWith("PU;PG;", hpgl);
            // 3.2 plotter units per view unit: 75 view units on 6 inches of paper, 40 units an inch.
            Assert.Contains("PW1;PU,32,32;PD;PA,96,96;PA,160,48;PA,224,96;PU;", hpgl);
            Assert.Contains("PU,32,144;PD;PA,45,144;PU;PU,51,144;PD;", hpgl);
            Assert.Contains("IW 176,16,304,96;", hpgl);
            Assert.Contains("IW;", hpgl);
            Assert.Contains("PU,240,208;PD;PA,288,208;PA,288,160;PA,240,160;PA,240,208;PU;", hpgl);
        }
    }
}
