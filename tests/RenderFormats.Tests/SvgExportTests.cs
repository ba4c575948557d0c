/*
 * Checks SvgRender's output for the example drawing: the root's size and flipped coordinate
 * system, figure groups and their attributes under the export flags, nested clip paths, text and
 * outlined text, solid and hatched fills, and image tiling. SVG is read back with XDocument
 * through the helpers in Exported. Figures are found by position among the top group's g children,
 * so the drawing order fixes the indices used.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenderFormats.Resources;
using VectorDraw.DrawElements;
using VectorDraw.Geometry;
using VectorDraw.Render;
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

            // A 100 × 75 view-unit box on 800 × 600 pixels gives 8 pixels a view unit.
            Assert.Equal("0.000000 0.000000 100.000000 75.000000", (string)root.Attribute("viewBox"));
            Assert.Equal("800", (string)root.Attribute("width"));
            Assert.Equal("600", (string)root.Attribute("height"));
            XElement top = root.Element(Svg + "g");
            // The y axis is flipped and then shifted down by the view height, so view y 0 lands at
            // the bottom. The double space is part of the exact text.
            Assert.Equal("scale(1,-1)  translate(0,-75.000000)", (string)top.Attribute("transform"));
            Assert.Equal("rgb(255,255,240)", (string)top.Element(Svg + "polygon").Attribute("fill"));

            XElement[] figures = top.Elements(Svg + "g").ToArray();
            // Each figure group's id is its handle, in drawing order.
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
            // The image is 15 view units square, with its upper-left corner at view (75, 65). The
            // -15 undoes the top group's flip so the image stays upright.
            Assert.Equal("matrix(15.00000000 0.00000000 0.00000000 -15.00000000 75.00000000 65.00000000)", (string)image.Attribute("transform"));
            string href = (string)image.Attribute(XLink + "href");
            Assert.Matches(@"^\./Im\d+\.png$", href);
            // The href is relative, and the file it names is written into the PathFileName folder.
            Assert.True(File.Exists(Path.Combine(folder, href)));
        }

        [Fact]
        public void HelperScriptIsEmbeddedAndReferredToWithItsHandlers()
        {
            string script = ResourcesEx.GetJavaScript("svgmain.js");
            foreach (string function in new[] { "Init(evt)", "element_mouseover(evt)", "element_onmouseout(evt)", "element_onmousemove(evt)" })
                Assert.Contains("function " + function, script);

            XElement root = SvgOf(new SvgRender()).Root;
            // The root runs Init on load and refers to the script by name, while the script's text
            // is an embedded resource.
            Assert.Equal("Init(evt)", (string)root.Attribute("onload"));
            Assert.Equal("svgmain.js", (string)root.Element(Svg + "script").Attribute(XLink + "href"));
            Assert.Equal("element_onmousemove(evt)", (string)FiguresOf(root.Document)[0].Attribute("onmousemove"));
        }

        [Fact]
        public void FigureGroupAttributesFollowTheExportFlags()
        {
            XElement linked = FiguresOf(SvgOf(new SvgRender()))[0];
            Assert.Equal("Figure", (string)linked.Attribute("typename"));
            Assert.Equal("Thick polyline", (string)linked.Attribute("vd_tooltip"));
            Assert.Equal("https://example.com/polyline", (string)linked.Attribute("vd_url"));
            Assert.Equal("Lines", (string)linked.Attribute("vd_layer"));
            Assert.Equal("https://example.com/polyline", (string)linked.Element(Svg + "a").Attribute(XLink + "href"));
            Assert.Equal("Thick polyline", (string)linked.Element(Svg + "title"));

            // With no flags, only the id is left: no link, layer attribute or title.
            XElement plain = FiguresOf(SvgOf(new SvgRender(SvgRender.SVGExportPropertiesFlags.None)))[0];
            Assert.Equal("1", (string)plain.Attribute("id"));
            Assert.Null(plain.Element(Svg + "a"));
            Assert.Null(plain.Attribute("vd_layer"));
            Assert.Null(plain.Element(Svg + "title"));

            XDocument full = SvgOf(new SvgRender(SvgRender.SVGExportPropertiesFlags.IndentXMLElements | SvgRender.SVGExportPropertiesFlags.TextBoundaryPointerEvents));
            // With indenting on, the root's first child is whitespace text.
            Assert.True(string.IsNullOrWhiteSpace(((XText)full.Root.FirstNode).Value));
            XElement text = FiguresOf(full)[3];
            // With text boundary pointer events on, the text's box is written as a hidden polygon
            // and the text itself takes no pointer events.
            Assert.Equal("hidden", (string)text.Element(Svg + "polygon").Attribute("visibility"));
            Assert.Equal("none", (string)text.Element(Svg + "text").Attribute("pointer-events"));
        }

        [Fact]
        public void NestedClipsAreBalancedAndIntersected()
        {
            XElement figure = FigureOf(new SvgRender(), new vdGdiPenStyle(), r =>
            {
                r.PushClipPolygon(Rectangle(0, 0, 50, 50));
                r.PushClipPolygon(Rectangle(25, 25, 75, 75));
                r.DrawLine(this, new gPoint(0, 0), new gPoint(60, 60));
                r.PopClipPolygon();
                r.PopClipPolygon();
                r.DrawLine(this, new gPoint(1, 2), new gPoint(3, 4));
            });

            XElement outer = figure.Element(Svg + "g");
            XElement inner = outer.Element(Svg + "g");
            // The inner group sits inside the outer one, and each refers to its own clip path.
            // Once both clips are popped, the last line is written straight into the figure.
            Assert.Equal("url(#clipId1)", (string)outer.Attribute("clip-path"));
            Assert.Equal("url(#clipId2)", (string)inner.Attribute("clip-path"));
            Assert.Single(inner.Elements(Svg + "polyline"));
            Assert.Equal("1.000000,2.000000 3.000000,4.000000 ", (string)figure.Element(Svg + "polyline").Attribute("points"));
            double[] corners = Regex.Matches((string)outer.Element(Svg + "clipPath").Element(Svg + "path").Attribute("d"), @"[\d.]+")
                .Cast<Match>().Select(m => double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The clip path held in the outer group spans only 25 to 50 on both axes, the overlap
            // of the two rectangles, not 25 to 75.
            Assert.Equal(25, corners.Min());
            Assert.Equal(50, corners.Max());
        }

        [Fact]
        public void TrueTypeTextIsTextAndOtherStylesAreOutlines()
        {
            XElement[] figures = FiguresOf(SvgOf(new SvgRender()));
            XElement text = figures[3].Element(Svg + "text");
            // Scale 6 is the text height, and -6 turns the glyphs upright again under the flipped
            // group.
            Assert.Equal("matrix(6.00000000 0.00000000 0.00000000 -6.00000000 10.00000000 64.43066406)", (string)text.Attribute("transform"));
            Assert.Equal("DejaVu Sans", (string)text.Attribute("font-family"));
            Assert.Equal("10.000000,63.316797 56.140000,63.316797 ", (string)figures[3].Element(Svg + "polyline").Attribute("points"));
            // The fifth figure's text is written only as polygons, as checked earlier by its
            // polygon count.
            Assert.Null(figures[4].Element(Svg + "text"));

            XElement outlined = FigureOf(new SvgRender(), new vdGdiPenStyle(), r =>
            {
                r.DrawString(this, new grTextStyle("simplex.shx", 5), null, "I\tI", null);
                r.DrawLine(this, new gPoint(1, 2), new gPoint(3, 4));
            });
            // "I\tI" gives two polygons, one per letter. The line drawn after the text is still a
            // normal polyline.
            Assert.Equal(2, outlined.Elements(Svg + "polygon").Count());
            Assert.Equal("1.000000,2.000000 3.000000,4.000000 ", (string)outlined.Element(Svg + "polyline").Attribute("points"));
        }

        [Fact]
        public void SolidFillsArePolygonsAndPatternFillsAreHatchLines()
        {
            gPoints square = Rectangle(10, 10, 20, 20);
            XElement solid = FigureOf(new SvgRender(), new vdGdiPenStyle { PrintingExtra = new PrintingExtra { FillStyle = PSFillStyleFlag.LFSolid } },
                r => r.DrawSolidPolygon(this, square, vdRender.PolygonType.REGULAR));
            Assert.Single(solid.Elements(Svg + "polygon"));

            XElement checker = FigureOf(new SvgRender(), new vdGdiPenStyle { PrintingExtra = new PrintingExtra { FillStyle = PSFillStyleFlag.Checker } },
                r => r.DrawSolidPolygon(this, square, vdRender.PolygonType.REGULAR));
            // A checker fill writes no polygon, only hatch polylines.
            Assert.Empty(checker.Elements(Svg + "polygon"));
            // 80 pixels each way, a line every 8 pixels, in two directions.
            Assert.Equal(20, checker.Elements(Svg + "polyline").Count());
        }

        [Fact]
        public void ImagePolygonIsTiledWithTheImageUnderAClipPath()
        {
            string folder = NewFolder();
            ImageBind image = new ImageBind(new Bitmap(16, 16));
            XElement figure = FigureOf(new SvgRender { PathFileName = folder }, new vdGdiPenStyle(),
                r => r.DrawImagePolygon(this, image, 0, new Vector(0.5, 0.5, 1), Rectangle(0, 0, 20, 10)));

            Assert.NotNull(figure.Element(Svg + "clipPath"));
            XElement[] tiles = figure.Element(Svg + "g").Elements(Svg + "image").ToArray();
            // Each 16-pixel tile at scale 0.5 covers 8 view units. A 20 × 10 polygon then needs
            // columns at x 0, 8 and 16 and rows at y 0 and 8, which makes six tiles.
            Assert.Equal(6, tiles.Length);
            // The last tile, in column x 16 and row 8 to 16, has its top-left corner at (16, 16).
            Assert.Equal("matrix(8.00000000 0.00000000 0.00000000 -8.00000000 16.00000000 16.00000000)", (string)tiles[5].Attribute("transform"));
            Assert.True(File.Exists(Path.Combine(folder, "Im" + image.Id + ".png")));

            Matrix tenth = new Matrix();
            tenth.ScaleMatrix(0.1, 0.1, 1);
            XElement strip = FigureOf(new SvgRender { PathFileName = folder }, new vdGdiPenStyle { MaterialBind = image, MaterialMatrix = tenth },
                r => r.DrawSolidPolygon(this, new gPoints { new gPoint(40, 20), new gPoint(90, 20), new gPoint(40, 33), new gPoint(90, 33) }, vdRender.PolygonType.TRIANGLE_STRIP));
            // A pen with a material turns the triangle strip into an image fill clipped by its
            // outline. The strip order (40,20), (90,20), (40,33), (90,33) is walked as a closed
            // ring.
            Assert.Equal("M40.000000,20.000000 40.000000,33.000000 90.000000,33.000000 90.000000,20.000000 40.000000,20.000000  z",
                (string)strip.Element(Svg + "clipPath").Element(Svg + "path").Attribute("d"));
        }
    }
}
