// Stand-in for the host framework's render base (not the framework itself): the view and its
// matrices, the matrix / pen / figure / clip stacks, section clips, pens and image binds, only as
// far as RenderFormats and its example call them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using VectorDraw.DrawElements;
using VectorDraw.Generics;
using VectorDraw.Geometry;

namespace VectorDraw.Render
{
    public interface IVDHandle { ulong HandleId { get; } }
    public interface IToolTip { string ToolTip { get; } }
    public interface IUrl { string URL { get; } }
    public interface IgrLayer { string Name { get; } }
    public interface ISupport_grLayer { IgrLayer Layer { get; } }
    public interface IgrLayers { }

    public enum VdConstPerspectiveMod { no_perspective }

    public class vdPalette
    {
        public Color Background { get; set; }
    }

    public class vdRenderGlobalProperties
    {
        public enum Wire2dSectionClipFlag { Off, On }
        public Wire2dSectionClipFlag Wire2dSectionClip { get; set; }
        public int MaxBmpMemorySize { get; set; }
        public bool IgnoreTransparency { get; set; }
        /// <summary>The thinnest pen, in inches.</summary>
        public double MinPenWidth { get; set; } = 0.01;
    }

    public class PrintingExtra
    {
        public PSFillStyleFlag FillStyle { get; set; }
    }

    public class vdGdiPenStyle
    {
        public Color color = Color.Black;
        public byte AlphaBlending = 255;
        /// <summary>The pen's physical width, in inches.</summary>
        public double PenWidth;
        public grLineType LineType = new grLineType();
        public ImageBind MaterialBind;
        public Matrix MaterialMatrix;
        public PrintingExtra PrintingExtra;

        public double GetPixelWidth(vdRender render) { return PenWidth * render.DpiY; }

        public void CopyFrom(vdGdiPenStyle other)
        {
            color = other.color;
            AlphaBlending = other.AlphaBlending;
            PenWidth = other.PenWidth;
            LineType = other.LineType;
            MaterialBind = other.MaterialBind;
            MaterialMatrix = other.MaterialMatrix;
            PrintingExtra = other.PrintingExtra;
        }

        public static Color FromArgb(byte alpha, Color color) { return Color.FromArgb(alpha, color); }
        public static Color FromArgb(byte red, byte green, byte blue) { return Color.FromArgb(red, green, blue); }
        public static Color GetGrayColor(Color color)
        {
            int gray = (int)Math.Round(0.299 * color.R + 0.587 * color.G + 0.114 * color.B);
            return Color.FromArgb(color.A, gray, gray, gray);
        }
    }

    /// <summary>A System.Drawing image handed to a render.</summary>
    public class ImageBind
    {
        private static int lastId;

        public ImageBind(Image image)
        {
            Image = image;
            Id = System.Threading.Interlocked.Increment(ref lastId);
        }
        public int Id { get; private set; }
        public Image Image { get; private set; }
        public Color Transparency { get; set; } = Color.Empty;
        public bool IsEMF { get { return Image is Metafile; } }
        public int Width { get { return Image.Width; } }
        public int Height { get { return Image.Height; } }
        public bool IsValid() { return Image != null; }
        public void SelectImage(Image image) { Image = image; }

        /// <summary>Writes the image in the format of the file's extension.</summary>
        public void Save(string filename)
        {
            switch (Path.GetExtension(filename).ToLowerInvariant())
            {
                case ".jpg": Image.Save(filename, ImageFormat.Jpeg); break;
                case ".bmp": Image.Save(filename, ImageFormat.Bmp); break;
                case ".tif": Image.Save(filename, ImageFormat.Tiff); break;
                default: Image.Save(filename, ImageFormat.Png); break;
            }
        }

        public void DrawImage(Graphics graphics, int x, int y)
        {
            graphics.DrawImage(Image, x, y, Width, Height);
        }
        public void DrawImage(Graphics graphics, Rectangle destination, Rectangle source, int alpha)
        {
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha / 255f });
                graphics.DrawImage(Image, destination, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
        }

        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.MimeType == mimeType);
        }
    }

    /// <summary>The clip region in view units; the one with no clip has no polygons.</summary>
    public class ClipRegion
    {
        private readonly vdArray<gPoints> polygons;
        public ClipRegion(vdArray<gPoints> polygons) { this.polygons = polygons; }
        public vdArray<gPoints> GetPolygons() { return polygons; }
    }

    public abstract class vdRender : IDisposable
    {
        public enum PolygonType { REGULAR, TRIANGLE_STRIP, Islands, Arbitrary }
        public enum HighLightFilter { WithoutHighLightElements, OnlyHighLightElements }
        public enum ColorDisplay { TrueColor, BlackWhite, GrayScale }
        public enum DisplayMode { Fonts }
        public enum DrawStatus { Successed }

        private readonly Stack<Matrix> matrices = new Stack<Matrix>(new[] { new Matrix() });
        private readonly Stack<vdGdiPenStyle> pens = new Stack<vdGdiPenStyle>(new[] { new vdGdiPenStyle() });
        private readonly Stack<ClipRegion> clips = new Stack<ClipRegion>(new[] { new ClipRegion(null) });
        private bool started;

        public vdRenderGlobalProperties GlobalProperties { get; } = new vdRenderGlobalProperties();

        #region view
        /// <summary>Pixels.</summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public gPoint ViewCenter { get; set; } = new gPoint();
        /// <summary>The view's height in view units.</summary>
        public double ViewSize { get; set; }
        public double PixelSize { get { return ViewSize / Height; } }

        /// <summary>The visible rectangle in view units.</summary>
        public Box ClipBounds
        {
            get
            {
                Box box = new Box();
                box.AddPoint(new gPoint(ViewCenter.x - PixelSize * Width / 2, ViewCenter.y - ViewSize / 2));
                box.AddPoint(new gPoint(ViewCenter.x + PixelSize * Width / 2, ViewCenter.y + ViewSize / 2));
                return box;
            }
        }
        /// <summary>View units to pixels: y down, origin at the top-left.</summary>
        public Matrix View2PixelMatrix
        {
            get
            {
                Matrix m = new Matrix();
                m.TranslateMatrix(-ViewCenter.x, -ViewCenter.y);
                m.ScaleMatrix(1 / PixelSize, -1 / PixelSize);
                m.TranslateMatrix(Width / 2.0, Height / 2.0);
                return m;
            }
        }
        public Matrix Pixel2ViewMatrix { get { return View2PixelMatrix.GetInvertion(); } }
        public Matrix World2Pixelmatrix { get { return CurrentMatrix * View2PixelMatrix; } }

        /// <summary>What is being drawn to view units.</summary>
        public Matrix CurrentMatrix { get { return matrices.Peek(); } }
        public Matrix StartedViewToWorldMatrix { get; private set; } = new Matrix();

        /// <summary>What is drawn next goes through matrix, then the previous CurrentMatrix.</summary>
        public void PushMatrix(Matrix matrix)
        {
            matrices.Push(matrix * CurrentMatrix);
            MatrixViewChanged();
        }
        public void PopMatrix()
        {
            if (matrices.Count > 1) matrices.Pop();
            MatrixViewChanged();
        }
        /// <summary>Makes CurrentMatrix the identity, for points already in view units.</summary>
        public void PushToViewMatrix() { PushMatrix(CurrentMatrix.GetInvertion()); }
        public virtual void MatrixViewChanged() { }

        /// <summary>The view's matrices are computed from its settings when read: nothing to refresh.</summary>
        public void UpdateProperties() { }
        #endregion

        #region drawing state
        public virtual bool Started { get { return started; } }
        public virtual void StartDraw(bool updateproperties)
        {
            if (updateproperties) UpdateProperties();
            started = true;
            StartedViewToWorldMatrix = CurrentMatrix.GetInvertion();
            MatrixViewChanged();
        }
        public virtual void EndDraw() { started = false; }
        /// <summary>The stand-in holds nothing to release.</summary>
        public virtual void Dispose() { }

        public virtual bool IsWire2d { get { return false; } }
        public virtual int CurveResolution { get { return 64; } }
        public virtual float DpiY { get { return 96; } }
        public virtual DisplayMode Display { get { return DisplayMode.Fonts; } }
        public virtual VdConstPerspectiveMod PerspectiveMod { get { return VdConstPerspectiveMod.no_perspective; } }
        public HighLightFilter ActiveHighLightFilter { get; set; }

        public Stack<object> DrawFigureList { get; } = new Stack<object>();
        public virtual DrawStatus PushDrawFigureList(object obj)
        {
            DrawFigureList.Push(obj);
            return DrawStatus.Successed;
        }
        public virtual DrawStatus PopDrawFigureList()
        {
            if (DrawFigureList.Count > 0) DrawFigureList.Pop();
            return DrawStatus.Successed;
        }
        #endregion

        #region pens and colours
        public vdGdiPenStyle PenStyle { get { return pens.Peek(); } }
        public void PushPenstyle(vdGdiPenStyle pen)
        {
            vdGdiPenStyle previous = PenStyle;
            pens.Push(pen);
            PenStyleChanged(previous);
        }
        public void PopPenstyle()
        {
            if (pens.Count > 1) PenStyleChanged(pens.Pop());
        }
        public virtual void PenStyleChanged(vdGdiPenStyle previousPen) { }
        public Color SystemPenColor { get { return GetFinalColor(PenStyle.color, PenStyle.AlphaBlending); } }

        public Color BkColor { get; set; } = Color.White;
        public vdPalette Palette { get; set; }
        public ColorDisplay ColorPalette { get; set; }
        /// <summary>Percent, 0 to 100.</summary>
        public int FadeEffect { get; set; }
        public virtual Color GetFinalColor(Color color, byte AlphaBlending) { return Color.FromArgb(AlphaBlending, color); }
        public static bool IsColorEmpty(Color color) { return color.IsEmpty; }
        public static double ColorDistance(Color a, Color b)
        {
            return Math.Sqrt(Math.Pow(a.R - b.R, 2) + Math.Pow(a.G - b.G, 2) + Math.Pow(a.B - b.B, 2));
        }
        #endregion

        #region clipping
        public ClipRegion ClippingRegion { get { return clips.Peek(); } }

        /// <summary>
        /// The points, taken through matrix into view units, become the clip region, intersected
        /// with the region below for INTERSECTION (whose polygons must be convex).
        /// </summary>
        public void PushClipPerigram(Matrix matrix, gPoints points, GpcWrapper.ClippingOperation operation)
        {
            gPoints polygon = matrix.Transform(points, false);
            polygon.makeClosed();
            vdArray<gPoints> below = ClippingRegion.GetPolygons();
            vdArray<gPoints> region = new vdArray<gPoints>();
            if (operation != GpcWrapper.ClippingOperation.INTERSECTION || below == null)
                region.AddItem(polygon);
            else
                region.AddRange(below.Select(clip => GpcWrapper.Intersect(polygon, clip)).Where(p => p.Count > 3));
            clips.Push(new ClipRegion(region));
            OnUpdateClipping(false);
        }
        public void PopClipPerigram()
        {
            if (clips.Count == 1) return;
            OnUpdateClipping(true);
            clips.Pop();
        }
        public virtual void OnUpdateClipping(bool ispop) { }
        public abstract bool PushClipPolygon(gPoints pts);
        public abstract void PopClipPolygon();

        public ISectionClips SectionClips { get; private set; }
        public virtual void ApplySectionClips(ISectionClips sections) { SectionClips = sections; }
        /// <summary>Whether a world point is inside every section plane.</summary>
        public bool IsSectionVisible(gPoint point) { return SectionClips == null || SectionClips.IsVisible(point); }
        #endregion

        #region primitives
        public virtual void Clear(Color color, bool applyGradient) { }
        public abstract void DrawLine(object sender, gPoint sp, gPoint ep);
        public abstract void DrawPLine(object sender, gPoints points);
        public abstract void ClipPixelLineDraw(object sender, gPoint p1, gPoint p2);
        public abstract void DrawSolidPolygon(object sender, gPoints inpoints, PolygonType ptype);
        public abstract void DrawString(object sender, grTextStyle style, grTextStyleExtra extra, string str, Box textBox);
        public abstract void DrawImage(object sender, ImageBind cImage, double cWidth, double cHeight);
        public abstract void DrawImagePolygon(object sender, ImageBind cImage, double angle, Vector scale, gPoints inpoints);
        #endregion
    }
}
