/*
 * Checks the HPGL text that HPGLRender writes: the example drawing's exact commands, where the
 * view's corners land on the plotter, when pen commands appear, nested clip windows, and solid
 * fills drawn as lines. Most tests go through Exported.HpglOf, which exports to a temporary .hpg
 * file and reads it back. One test drives the render on a MemoryStream instead, calling
 * InitializeStream, IntializePaper, StartDraw and EndDraw in that order. The expected strings are
 * exact, so any change to rounding or command order shows up here.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RenderFormats.Example;
using VectorDraw.DrawElements;
using VectorDraw.Geometry;
using VectorDraw.Render;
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
            // Two pen-down runs on the same y, from 32 to 45 and then from 51, with a pen-up gap
            // between them: the line is written as separate segments.
            Assert.Contains("PU,32,144;PD;PA,45,144;PU;PU,51,144;PD;", hpgl);
            // Converting back at 3.2 plotter units per view unit, this clip window is view x 55 to
            // 95 and y 5 to 30.
            Assert.Contains("IW 176,16,304,96;", hpgl);
            // A bare IW; is written when that clip is popped.
            Assert.Contains("IW;", hpgl);
            // This is the polyline drawn with the example's text, which the SVG test puts at y
            // 63.316797 from x 10 to 56.14. Here 63.316797 × 3.2 = 202.6, rounded to 203, and
            // 56.14 × 3.2 = 179.6, rounded to 180.
            Assert.Contains("PU,32,203;PD;PA,180,203;PU;", hpgl);
            // This is the image's outline: view x 75 to 90 and y 50 to 65, the same square the SVG
            // image transform places.
            Assert.Contains("PU,240,208;PD;PA,288,208;PA,288,160;PA,240,160;PA,240,208;PU;", hpgl);
        }

        [Fact]
        public void ViewLowerLeftCornerIsThePlotterOrigin()
        {
            // The comment's example: ViewSize 200 on paper 10 inches high gives 2 plotter units a view unit.
            HPGLRender render = new HPGLRender { Width = 400, Height = 200, ViewCenter = new gPoint(100, 50), ViewSize = 200 };
            using (MemoryStream stream = new MemoryStream())
            {
                render.InitializeStream(stream);
                render.IntializePaper(new gPoint(0, 10), 20, 10);
                render.StartDraw(true);
                // PixelSize is 200 / 200 = 1, so the view spans 400 units across, x -100 to 300
                // and y -50 to 150. This line runs from the lower-left corner to the upper-right
                // one: (400 × 2, 200 × 2) = (800, 400).
                render.DrawLine(this, new gPoint(-100, -50), new gPoint(300, 150));
                // Pixel y grows downward, so pixel (0, 200) is the bottom-left corner and (400, 0)
                // the top-right. The same line must come out again, which is why the pattern is
                // expected twice.
                render.ClipPixelLineDraw(this, new gPoint(0, 200), new gPoint(400, 0));
                render.EndDraw();
                string hpgl = System.Text.Encoding.ASCII.GetString(stream.ToArray());
                Assert.Equal(2, Regex.Matches(hpgl, Regex.Escape("PU,0,0;PD;PA,800,400;PU;")).Count);
            }
        }

        [Fact]
        public void PenCommandIsWrittenOnlyWhenColourOrWidthChanges()
        {
            string hpgl = HpglOf(r => SampleDrawing.DrawFigure(r, new Figure(), new vdGdiPenStyle { color = Color.Red, PenWidth = 0.04 }, () =>
            {
                r.DrawLine(this, new gPoint(0, 0), new gPoint(1, 0));
                r.PushPenstyle(new vdGdiPenStyle { color = Color.Red, PenWidth = 0.04 });
                r.DrawLine(this, new gPoint(0, 1), new gPoint(1, 1));
                r.PopPenstyle();
                r.PushPenstyle(new vdGdiPenStyle { color = Color.Blue, PenWidth = 0.04 });
                r.DrawLine(this, new gPoint(0, 2), new gPoint(1, 2));
                r.PushPenstyle(new vdGdiPenStyle { color = Color.Blue, PenWidth = 0.08 });
            }));
            // The second red pen of the same width adds no PW. Switching to blue writes PW1 again.
            // Doubling the width to 0.08 writes PW2, even though nothing is drawn after that push.
            // Here y 1 gives 3.2, rounded to 3, and y 2 gives 6.4, rounded to 6.
            Assert.Contains("PW1;PU,0,0;PD;PA,3,0;PU;PU,0,3;PD;PA,3,3;PU;PW1;PU,0,6;PD;PA,3,6;PU;PW2;", hpgl);
        }

        [Fact]
        public void NestedClipWindowIsTheBoxOfTheIntersection()
        {
            string hpgl = HpglOf(r =>
            {
                r.PushClipPolygon(Rectangle(0, 0, 50, 50));
                r.PushClipPolygon(Rectangle(25, 25, 75, 75));
                r.PopClipPolygon();
                r.PopClipPolygon();
            });
            // The inner window is the overlap of the two squares, view 25 to 50, which is 80 to
            // 160 in plotter units. Each pop writes a bare IW;.
            Assert.Contains("IW 0,0,160,160;IW 80,80,160,160;IW;IW;", hpgl);
        }

        [Fact]
        public void SolidFillIsLinesOnePixelApartAndNullFillIsNothing()
        {
            string solid = HpglOf(r => r.DrawSolidPolygon(this, Rectangle(10, 10, 20, 20), vdRender.PolygonType.REGULAR));
            string[] lines = Regex.Matches(solid, @"PU,(\d+),(\d+);PD;PA,(\d+),(\d+);PU;").Cast<Match>().Select(m => m.Value).ToArray();
            // Ten view units at 8 pixels a unit (800 pixels across 100 units) give 80 horizontal
            // lines. The \1 back-reference makes each line start and end on the same y, between 32
            // and 64.
            Assert.Equal(80, lines.Length);
            Assert.All(lines, line => Assert.Matches(@"^PU,32,(3[2-9]|[45]\d|6[0-4]);PD;PA,64,\1;PU;$", line));

            string none = HpglOf(r =>
            {
                r.PushPenstyle(new vdGdiPenStyle { PrintingExtra = new PrintingExtra { FillStyle = PSFillStyleFlag.LFNull } });
                r.DrawSolidPolygon(this, Rectangle(10, 10, 20, 20), vdRender.PolygonType.REGULAR);
            });
            // HpglOf with a draw action replaces the example drawing, so no pen-down at all means
            // the LFNull fill drew nothing.
            Assert.DoesNotContain("PD;", none);
        }
    }
}
