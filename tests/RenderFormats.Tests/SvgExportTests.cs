using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RenderFormats.Tests.Exported;

namespace RenderFormats.Tests
{
    public class SvgExportTests
    {
        [Fact]
        public void ExampleDrawingIsWrittenWithEveryFigureAtViewCoordinates()
        {
            string folder = NewFolder();
            XElement root = SvgOf(new SvgRender { PathFileName = folder }).Root;

            Assert.Equal("0.000000 0.000000 100.000000 75.000000", (string)root.Attribute("viewBox"));
            Assert.Equal("800", (string)root.Attribute("width"));
            Assert.Equal("600", (string)root.Attribute("height"));
            XElement top = root.Element(Svg + "g");
            Assert.Equal("scale(1,-1)  translate(0,-75.000000)", (string)top.Attribute("transform"));
            Assert.Equal("rgb(255,255,240)", (string)top.Element(Svg + "polygon").Attribute("fill"));

            XElement[] figures = top.Elements(Svg + "g").ToArray();
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, figures.Select(g => (string)g.Attribute("id")));
            XElement polyline = figures[0].Descendants(Svg + "polyline").Single();
            Assert.Equal("10.000000,10.000000 30.000000,30.000000 50.000000,15.000000 70.000000,30.000000 ", (string)polyline.Attribute("points"));
            Assert.Equal("rgb(255,0,0)", (string)polyline.Attribute("stroke"));
            Assert.Equal("0.480000", (string)polyline.Attribute("stroke-width"));
            Assert.Equal(14, figures[1].Elements(Svg + "polyline").Count());
            Assert.Equal("url(#clipId1)", (string)figures[2].Element(Svg + "g").Attribute("clip-path"));
            Assert.Equal("60.000000,8.000000 100.000000,8.000000 80.000000,40.000000 ", (string)figures[2].Element(Svg + "g").Element(Svg + "polygon").Attribute("points"));
            Assert.Equal("RenderFormats", (string)figures[3].Element(Svg + "text"));
            Assert.True(figures[4].Elements(Svg + "polygon").Count() > 5);
            XElement image = figures[5].Element(Svg + "image");
            string href = (string)image.Attribute(XNamespace.Get("http://www.w3.org/1999/xlink") + "href");
            Assert.Matches(@"^\./Im\d+\.png$", href);
            Assert.True(File.Exists(Path.Combine(folder, href)));
        }
    }
}
