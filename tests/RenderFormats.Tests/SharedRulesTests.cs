/*
 * Checks rules that hold across exporters. These are colour modes, the DoublePrecision range, how
 * document-info strings are normalised, where image files go and when they are removed, and
 * section planes. Section planes are checked on both SvgRender and HPGLRender. Each case exports
 * the example drawing, or a small draw action, and reads back the SVG attributes or the HPGL text.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RenderFormats.Example;
using VectorDraw.DrawElements;
using VectorDraw.Geometry;
using VectorDraw.Render;
using Xunit;
using static RenderFormats.Tests.Exported;

namespace RenderFormats.Tests
{
    public class SharedRulesTests
    {
        /// <summary>
        /// The first polyline of the first figure and the first polygon of the third figure: a red
        /// stroke and a green fill in the example drawing.
        /// </summary>
        private static string[] StrokeAndFill(SvgRender render)
        {
            XElement[] figures = FiguresOf(SvgOf(render));
            return new[] { (string)figures[0].Descendants(Svg + "polyline").First().Attribute("stroke"),
                           (string)figures[2].Descendants(Svg + "polygon").First().Attribute("fill") };
        }

        [Fact]
        public void ColourModesChangeTheColoursWritten()
        {
            Assert.Equal(new[] { "rgb(255,0,0)", "rgb(0,128,0)" }, StrokeAndFill(new SvgRender()));
            // Black-and-white writes black on the default white background, and white when BkColor
            // is black.
            Assert.Equal(new[] { "rgb(0,0,0)", "rgb(0,0,0)" }, StrokeAndFill(new SvgRender { ColorPalette = vdRender.ColorDisplay.BlackWhite }));
            Assert.Equal(new[] { "rgb(255,255,255)", "rgb(255,255,255)" }, StrokeAndFill(new SvgRender { ColorPalette = vdRender.ColorDisplay.BlackWhite, BkColor = Color.Black }));
            // These values fit the weights in vdGdiPenStyle.GetGrayColor: red gives 0.299 × 255 =
            // 76.2, rounded to 76, and Color.Green (0, 128, 0) gives 0.587 × 128 = 75.1, rounded
            // to 75.
            Assert.Equal(new[] { "rgb(76,76,76)", "rgb(75,75,75)" }, StrokeAndFill(new SvgRender { ColorPalette = vdRender.ColorDisplay.GrayScale }));
            // A fade of 50 moves each channel halfway to 255, truncated: 0 becomes 127 (from
            // 127.5) and 128 becomes 191 (from 191.5).
            Assert.Equal(new[] { "rgb(255,127,127)", "rgb(127,191,127)" }, StrokeAndFill(new SvgRender { FadeEffect = 50 }));
        }

        [Fact]
        public void DoublePrecisionSetsTheDecimalsWithinTwoAndSeventeen()
        {
            // Precision 0 is raised to two decimals. Precision 16 writes plain "10" with no
            // decimals.
            foreach (var (precision, first) in new[] { (3, "10.000,10.000 "), (0, "10.00,10.00 "), (16, "10,10 ") })
            {
                SvgRender render = new SvgRender { DoublePrecision = precision };
                Assert.StartsWith(first, (string)FiguresOf(SvgOf(render))[0].Descendants(Svg + "polyline").First().Attribute("points"));
            }
        }

        [Fact]
        public void DocumentInfoIsTrimmedDefaultedAndCut()
        {
            // Surrounding spaces are trimmed. A blank or empty Subject and Author take their
            // default text. The keywords are cut to 255 characters after the trailing space is
            // removed.
            SvgRender render = new SvgRender { Title = "  Plan  ", Subject = " ", Author = "", Keywords = new string('k', 300) + " " };
            Assert.Equal("Plan", render.Title);
            Assert.Equal("VectorDraw Drawing Document", render.Subject);
            Assert.Equal("VectorDraw FrameWorks", render.Author);
            Assert.Equal(new string('k', 255), render.Keywords);
            render.Title = "";
            Assert.Equal("VectorDraw Document", render.Title);
        }

        [Fact]
        public void ImageFilesAreKeptBesideTheOutputOrRemovedWhenTemporary()
        {
            string folder = NewFolder();
            SvgRender kept = new SvgRender { PathFileName = folder };
            SvgOf(kept);
            // With PathFileName set, one PNG is written beside the output and listed in
            // ExtraSavedFiles.
            Assert.Single(kept.ExtraSavedFiles);
            Assert.Equal(".png", Path.GetExtension(kept.ExtraSavedFiles[0]));
            Assert.True(File.Exists(kept.ExtraSavedFiles[0]));

            string temporary = Path.Combine(Path.GetTempPath(), "Imlogo.png");
            SvgRender exported = new SvgRender();
            XElement image = SvgOf(exported, r => r.DrawImage("logo", new ImageBind(new Bitmap(4, 4)), 1, 1)).Root.Descendants(Svg + "image").Single();
            // Without PathFileName, the href still names a file, built from "Im" and the sender
            // string. By the time SvgOf returns, that temporary file is gone and nothing is listed
            // as saved.
            Assert.Equal("./Imlogo.png", (string)image.Attribute(XLink + "href"));
            Assert.Empty(exported.ExtraSavedFiles);
            Assert.False(File.Exists(temporary));

            SvgRender scanned = new SvgRender();
            scanned.InitializeStream(null);
            scanned.StartDraw(true);
            scanned.DrawImage("logo", new ImageBind(new Bitmap(4, 4)), 1, 1);
            scanned.EndDraw();
            // Drawn straight through the render, the temporary image still exists after EndDraw.
            // It is only removed by Dispose.
            Assert.True(File.Exists(temporary));
            scanned.Dispose();
            Assert.False(File.Exists(temporary));
        }

        /// <summary>
        /// A single plane through (x, 0) with its normal along ±x. The assertions show that the
        /// side the normal points to is kept. Wire2dSectionClip is switched on before the planes
        /// are applied.
        /// </summary>
        private static void ApplyPlane(vdRender render, double x, double direction)
        {
            SectionPlanes planes = new SectionPlanes();
            planes.Add(new gPoint(x, 0), new Vector(direction, 0, 0));
            render.GlobalProperties.Wire2dSectionClip = vdRenderGlobalProperties.Wire2dSectionClipFlag.On;
            render.ApplySectionClips(planes);
        }

        [Fact]
        public void SectionPlanesCutWhatEveryExporterWrites()
        {
            SvgRender svg = new SvgRender();
            ApplyPlane(svg, 40, 1);
            XElement[] figures = FiguresOf(SvgOf(svg));
            // Kept side is x ≥ 40. The segment from (30, 30) to (50, 15) crosses x 40 halfway, at
            // y 22.5, and the points before it are dropped.
            Assert.Equal("40.000000,22.500000 50.000000,15.000000 70.000000,30.000000 ", (string)figures[0].Descendants(Svg + "polyline").Single().Attribute("points"));
            Assert.Equal(9, figures[1].Elements(Svg + "polyline").Count());
            // The text figure keeps only its title element.
            Assert.DoesNotContain(figures[3].Elements(), e => e.Name != Svg + "title");
            Assert.NotNull(figures[5].Element(Svg + "g").Element(Svg + "image"));

            HPGLRender hpgl = new HPGLRender();
            ApplyPlane(hpgl, 40, 1);
            string written = HpglOf(null, hpgl);
            // Here (40, 22.5) × 3.2 = (128, 72). The text's line at plotter y 203 is not written
            // at all.
            Assert.Contains("PW1;PU,128,72;PD;PA,160,48;PA,224,96;PU;", written);
            Assert.DoesNotContain("PU,32,203;", written);

            gPoints line = new gPoints { new gPoint(50, 10), new gPoint(60, 10) };
            Matrix shift = new Matrix();
            shift.TranslateMatrix(0, 10);
            hpgl = new HPGLRender();
            ApplyPlane(hpgl, 40, 1);
            HpglOf(r => { r.PushMatrix(shift); r.DrawPLine(this, line); r.PopMatrix(); }, hpgl);
            // Clipping a polyline under a pushed matrix must leave the caller's points untouched.
            Assert.Equal(10, line[0].y);
        }

        [Fact]
        public void SectionPlanesKeepWhatIsInsideDropWhatIsOutsideAndOutlineTextAcross()
        {
            SvgRender render = new SvgRender();
            ApplyPlane(render, 30, -1);
            XElement[] figures = FiguresOf(SvgOf(render, r =>
            {
                SampleDrawing.DrawFigure(r, new Figure { HandleId = 1 }, new vdGdiPenStyle(), () =>
                    r.DrawSolidPolygon(this, Rectangle(0, 0, 10, 10), vdRender.PolygonType.REGULAR));
                SampleDrawing.DrawFigure(r, new Figure { HandleId = 2 }, new vdGdiPenStyle(), () =>
                {
                    r.DrawSolidPolygon(this, Rectangle(40, 0, 50, 10), vdRender.PolygonType.REGULAR);
                    r.DrawLine(this, new gPoint(40, 0), new gPoint(50, 10));
                });
                SampleDrawing.DrawFigure(r, new Figure { HandleId = 3 }, new vdGdiPenStyle(), () =>
                    r.DrawString(this, new grTextStyle("DejaVu Sans", 6), null, "RenderFormats", null));
                SampleDrawing.DrawFigure(r, new Figure { HandleId = 4 }, new vdGdiPenStyle(), () =>
                    r.DrawSolidPolygon(this, new gPoints { new gPoint(20, 20), new gPoint(40, 20), new gPoint(20, 40), new gPoint(40, 40) }, vdRender.PolygonType.TRIANGLE_STRIP));
            }));

            // Kept side is x ≤ 30. The square lies wholly inside and is written closed, repeating
            // its first point. The figure at x 40 to 50 is dropped, line included.
            Assert.Equal("0.000000,0.000000 10.000000,0.000000 10.000000,10.000000 0.000000,10.000000 0.000000,0.000000 ",
                (string)figures[0].Element(Svg + "polygon").Attribute("points"));
            Assert.DoesNotContain(figures[1].Elements(), e => e.Name != Svg + "title");
            Assert.Null(figures[2].Element(Svg + "text"));
            // Text that crosses the plane is written as glyph polygons instead of a text element.
            // The small tolerance on 30 allows for rounding in the written decimals.
            XElement[] glyphs = figures[2].Elements(Svg + "polygon").ToArray();
            Assert.NotEmpty(glyphs);
            Assert.All(glyphs, g => Assert.All(((string)g.Attribute("points")).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries),
                point => Assert.True(double.Parse(point.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture) <= 30.000001)));
            // The strip's four points are read as the quad (20,20), (20,40), (40,40), (40,20), and
            // its right side is cut back to x 30.
            Assert.Equal("20.000000,20.000000 20.000000,40.000000 30.000000,40.000000 30.000000,20.000000 20.000000,20.000000 ",
                (string)figures[3].Element(Svg + "polygon").Attribute("points"));
        }
    }
}
