// The start of RenderFormats: it does the host's part for each exporter (creates the renderer,
// sets its view, draws a small drawing through it in a scan and an output pass, saves the file).
using System;
using System.Drawing;
using System.IO;
using VectorDraw.DrawElements;
using VectorDraw.Geometry;
using VectorDraw.Render;

namespace RenderFormats.Example
{
    public class Layer : IgrLayer
    {
        public string Name { get; set; }
    }

    /// <summary>A figure of the drawing as the host hands it to a render.</summary>
    public class Figure : IVDHandle, IToolTip, IUrl, ISupport_grLayer
    {
        /// <summary>
        /// Draw numbers the figures 1 to 6. ToolTip and URL start as empty strings rather than
        /// null, so a figure that sets neither still hands the render a string.
        /// </summary>
        public ulong HandleId { get; set; }
        public string ToolTip { get; set; } = "";
        public string URL { get; set; } = "";
        public IgrLayer Layer { get; set; }
    }

    public class SampleDrawing
    {
        /// <summary>
        /// Both layers are shared by the figures of one drawing: the polyline, dashed line and
        /// polygon go on Lines, and the text and image go on Notes.
        /// </summary>
        private readonly Layer lines = new Layer { Name = "Lines" };
        private readonly Layer notes = new Layer { Name = "Notes" };
        /// <summary>
        /// The image is built once for each SampleDrawing, so both passes of Export and both
        /// exporters draw the same ImageBind.
        /// </summary>
        private readonly ImageBind image = new ImageBind(MakeImage());

        /// <summary>
        /// The bitmap is 16 x 16, gold with two navy 8-pixel squares at the top-left and
        /// bottom-right quarters in bitmap coordinates, where y runs down.
        /// </summary>
        private static Bitmap MakeImage()
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Gold);
                graphics.FillRectangle(Brushes.Navy, 0, 0, 8, 8);
                graphics.FillRectangle(Brushes.Navy, 8, 8, 8, 8);
            }
            return bitmap;
        }

        /// <summary>
        /// Pushes the figure and then its pen, and pops them in reverse order, so that the render's
        /// two stacks are back where they were when the call returns.
        /// </summary>
        public static void DrawFigure(vdRender render, Figure figure, vdGdiPenStyle pen, Action draw)
        {
            render.PushDrawFigureList(figure);
            render.PushPenstyle(pen);
            draw();
            render.PopPenstyle();
            render.PopDrawFigureList();
        }

        /// <summary>
        /// Builds a matrix that only moves by (x, y). Draw pushes it around each text and the image
        /// to place them at that point in view units.
        /// </summary>
        private static Matrix Placed(double x, double y)
        {
            Matrix matrix = new Matrix();
            matrix.TranslateMatrix(x, y, 0);
            return matrix;
        }

        /// <summary>The drawing, in view units of the view that Export sets.</summary>
        public void Draw(vdRender render)
        {
            // Export calls Draw once in each pass, so the clear also runs at the start of each
            // pass.
            render.Clear(Color.Ivory, false);

            // This is the only figure with a URL, and the only pen with a set PenWidth.
            Figure polyline = new Figure { HandleId = 1, ToolTip = "Thick polyline", URL = "https://example.com/polyline", Layer = lines };
            DrawFigure(render, polyline, new vdGdiPenStyle { color = Color.Red, PenWidth = 0.04 },
                () => render.DrawPLine(polyline, new gPoints { new gPoint(10, 10), new gPoint(30, 30), new gPoint(50, 15), new gPoint(70, 30) }));

            Figure dashed = new Figure { HandleId = 2, ToolTip = "Dashed line", Layer = lines };
            // The pen's line type alternates 4-unit dashes with 2-unit gaps along the 80-unit line
            // from x 10 to x 90.
            DrawFigure(render, dashed, new vdGdiPenStyle { color = Color.Blue, LineType = new grLineType { Segments = new double[] { 4, 2 } } },
                () => render.DrawLine(dashed, new gPoint(10, 45), new gPoint(90, 45)));

            Figure filled = new Figure { HandleId = 3, ToolTip = "Clipped filled polygon", Layer = lines };
            DrawFigure(render, filled, new vdGdiPenStyle { color = Color.Green, AlphaBlending = 200 }, () =>
            {
                // The clip is pushed inside the figure's bracket and popped before it closes, so
                // it holds only for this polygon.
                render.PushClipPolygon(new gPoints { new gPoint(55, 5), new gPoint(95, 5), new gPoint(95, 30), new gPoint(55, 30) });
                // The clip rectangle spans 55 to 95 across and 5 to 30 up. The corner at (100, 8)
                // and the apex at (80, 40) lie outside it. The edges leave it at (95, 16), (86.25,
                // 30) and (73.75, 30), so the pentagon (60,8), (95,8), (95,16), (86.25,30),
                // (73.75,30) is what remains inside.
                render.DrawSolidPolygon(filled, new gPoints { new gPoint(60, 8), new gPoint(100, 8), new gPoint(80, 40) }, vdRender.PolygonType.REGULAR);
                render.PopClipPolygon();
            });

            Figure truetype = new Figure { HandleId = 4, ToolTip = "TrueType text", Layer = notes };
            DrawFigure(render, truetype, new vdGdiPenStyle { color = Color.Black }, () =>
            {
                render.PushMatrix(Placed(10, 70));
                // The text is 6 units high at (10, 70) and underlined through the extra style. The
                // outline text below passes null for that style.
                render.DrawString(truetype, new grTextStyle("DejaVu Sans", 6), new grTextStyleExtra { IsUnderLine = true }, "RenderFormats", null);
                render.PopMatrix();
            });

            Figure outline = new Figure { HandleId = 5, ToolTip = "Outline text", Layer = notes };
            DrawFigure(render, outline, new vdGdiPenStyle { color = Color.Purple }, () =>
            {
                render.PushMatrix(Placed(10, 60));
                render.DrawString(outline, new grTextStyle("simplex.shx", 5), null, "Outline", null);
                render.PopMatrix();
            });

            Figure picture = new Figure { HandleId = 6, ToolTip = "Image", Layer = notes };
            DrawFigure(render, picture, new vdGdiPenStyle(), () =>
            {
                render.PushMatrix(Placed(75, 50));
                render.DrawImage(picture, image, 15, 15);
                render.PopMatrix();
            });
        }

        /// <summary>
        /// The host's two passes: a scan with no stream, then the output into file. The view is
        /// 100 x 75 units on 800 x 600 pixels, on paper of 8 x 6 inches.
        /// </summary>
        public static void Export(RenderFormat render, string file, Action<vdRender> draw)
        {
            // ViewSize 75 is the view's height. Over 600 pixels that gives 8 pixels a unit, and
            // the 800-pixel width then spans 100 units. The center (50, 37.5) makes the view run
            // from 0 to 100 across and 0 to 75 up.
            render.Width = 800;
            render.Height = 600;
            render.ViewCenter = new gPoint(50, 37.5);
            render.ViewSize = 75;

            // Each pass sets its stream first and then runs StartDraw, the drawing and EndDraw in
            // that order.
            render.InitializeStream(null);
            render.StartDraw(true);
            draw(render);
            render.EndDraw();

            using (MemoryStream stream = new MemoryStream())
            {
                render.InitializeStream(stream);
                // The 8 x 6 paper has the same 4:3 shape as the 800 x 600 pixels, which gives 100
                // pixels to the inch.
                render.IntializePaper(new gPoint(0, 6), 8, 6);
                render.StartDraw(true);
                draw(render);
                render.EndDraw();
                // The file is written from the memory stream before the using block disposes it.
                render.StreamToFile(stream, file);
            }
            render.Dispose();
        }

        public static void Main(string[] args)
        {
            // The output folder is the first argument, or else the working directory.
            // CreateDirectory does nothing when the folder already exists.
            string folder = args.Length > 0 ? args[0] : ".";
            Directory.CreateDirectory(folder);
            SampleDrawing drawing = new SampleDrawing();

            // The SVG render takes the folder as PathFileName, while the HPGL render below takes
            // the full file path.
            SvgRender svg = new SvgRender { PathFileName = folder };
            Export(svg, Path.Combine(folder, "drawing.svg"), drawing.Draw);
            Console.WriteLine(Path.Combine(folder, "drawing.svg"));
            foreach (string file in svg.ExtraSavedFiles) Console.WriteLine(file);

            string hpgl = Path.Combine(folder, "drawing.hpg");
            Export(new HPGLRender { PathFileName = hpgl }, hpgl, drawing.Draw);
            Console.WriteLine(hpgl);
        }
    }
}
