// Stand-in for the host framework's drawing elements (not the framework itself): polylines,
// hatches, line types and text styles, only as far as RenderFormats and its example call them.
using System;
using System.Collections.Generic;
using System.Drawing;
using GraphicsPath = System.Drawing.Drawing2D.GraphicsPath;
using PathPointType = System.Drawing.Drawing2D.PathPointType;
using System.IO;
using System.Linq;
using VectorDraw.Generics;
using VectorDraw.Geometry;
using VectorDraw.Render;

namespace VectorDraw.DrawElements
{
    public enum PSFillStyleFlag { LFNull, LFSolid, Checker, Dither }

    public class grPLine
    {
        public gPoints Points { get; set; } = new gPoints();
    }

    /// <summary>An area made of the child polylines, combined by operationFlag.</summary>
    public class grHatch
    {
        public vdArray<grPLine> Childs { get; } = new vdArray<grPLine>();
        public vdArray<GpcWrapper.ClippingOperation> operationFlag { get; } = new vdArray<GpcWrapper.ClippingOperation>();

        private bool IsUnion { get { return operationFlag.Contains(GpcWrapper.ClippingOperation.Union); } }

        /// <summary>
        /// Fills the area: the union of the children with a Union flag, else their even-odd
        /// combination. A wire render gets it as lines one pixel apart, others as polygons.
        /// </summary>
        public void DrawSolidChilds(vdRender render)
        {
            if (render.IsWire2d)
            {
                DrawLines(this, render, 0, 1);
                return;
            }
            List<gPoints> polygons = Childs.Select(child => Closed(child.Points)).ToList();
            if (!IsUnion)
                polygons = new List<gPoints> { new gPoints(polygons.SelectMany(p => p)) };
            foreach (gPoints polygon in polygons.Where(p => p.Count > 2))
                render.DrawSolidPolygon(this, polygon, vdRender.PolygonType.REGULAR);
        }
        public void Draw(vdRender render) { DrawSolidChilds(render); }

        /// <summary>Draws a print fill style of the polygon.</summary>
        public static void FillPolygon(object sender, vdRender render, PSFillStyleFlag style, gPoints points)
        {
            grHatch hatch = new grHatch();
            hatch.Childs.AddItem(new grPLine { Points = points });
            switch (style)
            {
                case PSFillStyleFlag.LFSolid:
                    hatch.DrawSolidChilds(render);
                    break;
                case PSFillStyleFlag.Checker:
                    hatch.DrawLines(sender, render, 0, 8);
                    hatch.DrawLines(sender, render, Math.PI / 2, 8);
                    break;
                case PSFillStyleFlag.Dither:
                    hatch.DrawLines(sender, render, Math.PI / 4, 4);
                    break;
            }
        }

        private static gPoints Closed(gPoints points)
        {
            gPoints closed = new gPoints(points);
            closed.makeClosed();
            return closed;
        }

        /// <summary>Parallel lines at angle, pixels apart in the view, over the parts inside the area.</summary>
        private void DrawLines(object sender, vdRender render, double angle, double pixels)
        {
            Matrix toScan = new Matrix(render.CurrentMatrix);
            toScan.RotateZMatrix(-angle);
            Matrix back = new Matrix();
            back.RotateZMatrix(angle);
            List<gPoints> polygons = Childs.Select(child => toScan.Transform(Closed(child.Points), false)).ToList();
            Box box = new Box();
            polygons.ForEach(p => box.AddBox(p.GetBox()));
            if (box.IsEmpty) return;
            double spacing = pixels * render.PixelSize;
            render.PushToViewMatrix();
            for (double y = box.Bottom + spacing / 2; y < box.Top; y += spacing)
            {
                List<double[]> spans = IsUnion ? Merge(polygons.SelectMany(p => Spans(new[] { p }, y))) : Spans(polygons, y);
                foreach (double[] span in spans)
                    render.DrawLine(sender, back.Transform(new gPoint(span[0], y)), back.Transform(new gPoint(span[1], y)));
            }
            render.PopMatrix();
        }

        /// <summary>The even-odd inside parts of the line at height y.</summary>
        private static List<double[]> Spans(IEnumerable<gPoints> polygons, double y)
        {
            List<double> xs = new List<double>();
            foreach (gPoints p in polygons)
                for (int i = 1; i < p.Count; i++)
                    if ((p[i - 1].y <= y) != (p[i].y <= y))
                        xs.Add(p[i - 1].x + (y - p[i - 1].y) * (p[i].x - p[i - 1].x) / (p[i].y - p[i - 1].y));
            xs.Sort();
            List<double[]> spans = new List<double[]>();
            for (int i = 0; i + 1 < xs.Count; i += 2) spans.Add(new[] { xs[i], xs[i + 1] });
            return spans;
        }

        private static List<double[]> Merge(IEnumerable<double[]> spans)
        {
            List<double[]> merged = new List<double[]>();
            foreach (double[] span in spans.OrderBy(s => s[0]))
            {
                if (merged.Count > 0 && span[0] <= merged[merged.Count - 1][1])
                    merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], span[1]);
                else
                    merged.Add(new[] { span[0], span[1] });
            }
            return merged;
        }
    }

    /// <summary>
    /// A pen's line type: solid unless the host gives it Segments, alternating dash and gap
    /// lengths in drawing units.
    /// </summary>
    public class grLineType
    {
        private bool drawingDashes;
        public double[] Segments { get; set; }

        /// <summary>True while the dashes themselves are drawn, so the render writes them.</summary>
        public bool IsDrawSolid(vdRender render)
        {
            return drawingDashes || Segments == null || Segments.Sum(Math.Abs) <= 0;
        }

        /// <summary>The last argument is not used by this stand-in.</summary>
        public void DrawLine3d(object sender, vdRender render, gPoint sp, gPoint ep, double startOffset, bool reserved)
        {
            DrawPLine3d(sender, render, new gPoints { sp, ep }, startOffset);
        }

        /// <summary>Cuts the polyline into its dashes and draws each through render.DrawPLine.</summary>
        public void DrawPLine3d(object sender, vdRender render, gPoints points, double startOffset)
        {
            double total = 0;
            for (int i = 1; i < points.Count; i++) total += Length(points[i - 1], points[i]);
            drawingDashes = true;
            try
            {
                double at = -startOffset;
                for (int i = 0; at < total; i++)
                {
                    double length = Math.Abs(Segments[i % Segments.Length]);
                    if (i % 2 == 0)
                    {
                        gPoints dash = Piece(points, Math.Max(at, 0), Math.Min(at + length, total));
                        if (dash.Count > 1) render.DrawPLine(sender, dash);
                    }
                    at += length;
                }
            }
            finally
            {
                drawingDashes = false;
            }
        }

        private static double Length(gPoint a, gPoint b)
        {
            return Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y) + (b.z - a.z) * (b.z - a.z));
        }

        /// <summary>The part of the polyline between the two distances along it.</summary>
        private static gPoints Piece(gPoints points, double from, double to)
        {
            gPoints piece = new gPoints();
            double at = 0;
            for (int i = 1; i < points.Count && at <= to; i++)
            {
                double length = Length(points[i - 1], points[i]);
                if (length > 0 && at + length >= from)
                {
                    if (piece.Count == 0) piece.Add(GpcWrapper.Between(points[i - 1], points[i], (from - at) / length));
                    piece.Add(GpcWrapper.Between(points[i - 1], points[i], Math.Min(1, (to - at) / length)));
                }
                at += length;
            }
            return piece;
        }
    }

    public class grTextStyleExtra
    {
        public bool IsUnderLine { get; set; }
        public bool IsStrikeOut { get; set; }
        public bool IsOverLine { get; set; }
    }

    public class TrueTypeAnalyzer
    {
        public class ShapeInfo
        {
            /// <summary>The glyph's closed outlines in text space.</summary>
            public vdArray<gPoints> mlinesegments = new vdArray<gPoints>();
            public double advance_x;
            public double advance_y;
        }
    }

    /// <summary>
    /// A text style from a TrueType family name, or from a font file name (with an extension) that
    /// is not TrueType; the stand-in has no font engine of its own and takes that one's glyphs from
    /// a default family. Text space: origin at the top-left of the text, y up, baseline at
    /// y = -Ascent, in drawing units.
    /// </summary>
    public class grTextStyle
    {
        private const float PathEmSize = 100;

        public grTextStyle(string font, double emHeight)
        {
            FontFile = font;
            IsStandardTTF = Path.GetExtension(font) == "";
            FontFamily = IsStandardTTF ? new FontFamily(font) : FontFamily.GenericSansSerif;
            EmHeight = emHeight;
        }
        public string FontFile { get; private set; }
        public bool IsStandardTTF { get; private set; }
        public FontFamily FontFamily { get; private set; }
        public double EmHeight { get; private set; }
        public double Ascent { get { return EmHeight * FontFamily.GetCellAscent(FontStyle.Regular) / FontFamily.GetEmHeight(FontStyle.Regular); } }
        public double Descent { get { return EmHeight * FontFamily.GetCellDescent(FontStyle.Regular) / FontFamily.GetEmHeight(FontStyle.Regular); } }
        public double TopLeftOffsetX { get; set; }
        public double TopLeftOffsetY { get; set; }
        public grTextStyleExtra Extra { get; } = new grTextStyleExtra();

        public grTextStyle GlobalStyle(grTextStyleExtra extra) { return this; }
        public bool DrawSHXString(object sender, vdRender render, grTextStyleExtra extra, string str) { return false; }
        public bool DrawTTFString(object sender, vdRender render, grTextStyleExtra extra, string str) { return false; }

        /// <summary>The characters to draw; control characters are kept only for shapes.</summary>
        public char[] StringToCharArray(string str, bool forShapes)
        {
            return str.Where(ch => forShapes || !char.IsControl(ch)).ToArray();
        }

        public Box GetBaseTextBox(string str, grTextStyleExtra extra)
        {
            Box box = new Box();
            box.AddPoint(new gPoint(0, 0));
            box.AddPoint(new gPoint(str.Sum(ch => getShapeInfo(ch, extra)?.advance_x ?? 0), -Ascent - Descent));
            return box;
        }

        /// <summary>The glyph's outline and advance in text space; null for a control character.</summary>
        public TrueTypeAnalyzer.ShapeInfo getShapeInfo(char ch, grTextStyleExtra extra)
        {
            if (char.IsControl(ch)) return null;
            double scale = EmHeight / PathEmSize;
            TrueTypeAnalyzer.ShapeInfo info = new TrueTypeAnalyzer.ShapeInfo();
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            using (GraphicsPath path = new GraphicsPath())
            using (Font font = new Font(FontFamily, PathEmSize, GraphicsUnit.Pixel))
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                path.AddString(ch.ToString(), FontFamily, (int)FontStyle.Regular, PathEmSize, PointF.Empty, format);
                path.Flatten();
                if (path.PointCount > 0)
                {
                    PointF[] points = path.PathPoints;
                    byte[] types = path.PathTypes;
                    for (int i = 0; i < points.Length; i++)
                    {
                        if ((types[i] & (byte)PathPointType.PathTypeMask) == (byte)PathPointType.Start)
                            info.mlinesegments.AddItem(new gPoints());
                        gPoints outline = info.mlinesegments[info.mlinesegments.Count - 1];
                        outline.Add(new gPoint(points[i].X * scale, -points[i].Y * scale));
                        if ((types[i] & (byte)PathPointType.CloseSubpath) != 0) outline.makeClosed();
                    }
                }
                info.advance_x = graphics.MeasureString(ch.ToString(), font, PointF.Empty, format).Width * scale;
            }
            return info;
        }
    }
}
