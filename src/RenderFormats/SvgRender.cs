/*
 * Writes a drawing as an SVG document by overriding render callbacks, so that each draw call
 * becomes an XML element (polyline, polygon, text, image or clipPath) written through a single
 * XmlWriter. A run has two phases. While no writer exists the render is in scan mode, and draw
 * calls only register images with ImageBinds. Once InitializeStream receives a stream, StartDraw
 * writes the svg root, scripts, defs and a top group, draw calls append elements, and EndDraw
 * closes the top group, the root and the writer. PushDrawFigureList and PopDrawFigureList wrap
 * each figure in a g element that carries its handle id, tooltip, layer and link, and
 * OnUpdateClipping opens and closes clip groups as clips are pushed and popped. StreamToFile then
 * copies the script files next to the output file when they are not embedded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;

using VectorDraw.Geometry;

using VectorDraw.Render;
using VectorDraw.DrawElements;
using VectorDraw.Generics;
using VectorDraw.Serialize;
using RenderFormats.Resources;

namespace RenderFormats
{
	/// <summary>
	/// SVG render
	/// </summary>
	public class SvgRender  : RenderFormat
    {
        /// <summary>
        /// Bit flags that select optional export output; each value is a distinct bit, so they
        /// combine with OR and are tested by ANDing with mExportFlags.
        /// </summary>
        [Flags()]
        [TypeConverter(typeof(VectorDraw.Serialize.EnumTypeConverter))]
        [Editor(typeof(VectorDraw.Serialize.FlagEnumUIEditor), typeof(UITypeEditor))]
        [System.Runtime.InteropServices.ComVisible(true)]
        public enum SVGExportPropertiesFlags
        {
            None = 0x00000000,
            /// <summary>
            /// Turns on XmlWriterSettings.Indent in InitializeStream.
            /// </summary>
            IndentXMLElements = 0x00000001,
            /// <summary>
            /// Adds a vd_layer attribute with the layer name to each figure group written by
            /// StartWriteElementInfo.
            /// </summary>
            WriteLayerInfo = 0x00000002,
            /// <summary>
            /// Makes DrawString write a hidden polygon over the text box that receives pointer
            /// events, and marks the text element itself with pointer-events none.
            /// </summary>
            TextBoundaryPointerEvents = 0x00000004,
            /// <summary>
            /// Wraps a figure's content in an a element whose xlink:href is the object's URL.
            /// </summary>
            UrlElementLink = 0x00000008,
            /// <summary>
            /// Adds a title child holding the tooltip text just before the figure group closes.
            /// </summary>
            ToolTipElement = 0x00000010,

            SolidFill2d_HatchMode = 0x00000020,

            /// <summary>
            /// The values are distinct bits, so + gives the same result as |: 0x2 + 0x8 + 0x10 =
            /// 0x1A.
            /// </summary>
            Default = WriteLayerInfo+UrlElementLink+ToolTipElement,
        }

        /// <summary>
        /// Lets the base write the stream to filename first. Only when that succeeds, extra info is
        /// on, a script list exists and scripts are not embedded, it copies each script found under
        /// JavaPath into the output file's folder, replacing any earlier copy.
        /// </summary>
        public override bool StreamToFile(MemoryStream stream, string filename)
        {
            bool retvalue = base.StreamToFile(stream, filename);
            if (retvalue && useWriteExtraInfo && javaList != null && !embedScripts)
            {
                foreach (string file in this.javaList)
                {
                    string javaFileName = JavaPath + file;
                    if (System.IO.File.Exists(javaFileName))
                    {
                        string path = System.IO.Path.GetDirectoryName(filename);
                        if (System.IO.Directory.Exists(path))
                        {
                            // The name is joined with a backslash, so the target path is built in
                            // Windows form.
                            string fullfilename = path + "\\" + file;

                            // A read-only earlier copy would make the overwriting Copy fail, so
                            // its attributes are reset to Normal first.
                            if (System.IO.File.Exists(fullfilename))
                                System.IO.File.SetAttributes(fullfilename, FileAttributes.Normal);

                            System.IO.File.Copy(javaFileName, fullfilename, true);
                            // Leaves the new copy with normal attributes, so the next export can
                            // overwrite it.
                            System.IO.File.SetAttributes(fullfilename, FileAttributes.Normal);
                        }
                    }
                }
            }
            return retvalue;
        }
        /// <summary>
        /// When true, figure groups get mouse handlers, a type name, an id and a tooltip attribute,
        /// drawn elements get idvalue, and the svg root gets the onload hook and the script
        /// elements.
        /// </summary>
        private bool useWriteExtraInfo = true;
        /// <summary>
        /// Chooses the output space. When true, points stay in view units (the view transform is
        /// identity and world points use CurrentMatrix), and the top group flips y. When false,
        /// points are converted to pixels.
        /// </summary>
        private bool useViewCoordsOutput = true;
        private bool useExistingBackGroundColor = false;
        /// <summary>
        /// When true, StartDraw puts each script's text from resources into a CDATA block.
        /// Otherwise the script element references the file by name, and StreamToFile copies that
        /// file next to the output.
        /// </summary>
        private bool embedScripts = false;

        /// <summary>
        /// Script file names, used both as xlink:href values and as the names of the files to copy.
        /// </summary>
        private string[] javaList = { "svgmain.js" };
        /// <summary>
        /// Folder that the scripts are copied from; it is concatenated directly with each name, so
        /// it must end with a separator.
        /// </summary>
        private string JavaPath = @"C:\vdraw7\BusinessLogic\RenderFormats\Resources\";

        /// <summary>
        /// Handle id of the currently open figure, written as idvalue on each drawn element;
        /// StartWriteElementInfo sets it and EndWriteElementInfo clears it.
        /// </summary>
        private string mCurrentIdValue = "";
        /// <summary>
        /// The default path is the current directory followed by the platform separator, for
        /// example ".\" on Windows.
        /// </summary>
        private string mFullPath = "."+(new string(System.IO.Path.DirectorySeparatorChar,1));

        /// <summary>
        /// Null means scan mode; it is set only by InitializeStream, and only when that method
        /// receives a stream.
        /// </summary>
        private XmlWriter m_XmlWriter = null;


        /// <summary>
        /// Source of clipPath ids. It only grows, even on pops, so every id in a document stays
        /// unique.
        /// </summary>
        private int pathid = 1;
        /// <summary>
        /// Depth of open clip groups: pushes increment it and pops decrement it.
        /// </summary>
        private int clipid = 0;
        
        private SVGExportPropertiesFlags mExportFlags = SVGExportPropertiesFlags.Default;

        /// <summary>
        /// The flags can also be changed later through ExportFlags, but InitializeStream reads
        /// IndentXMLElements, so that flag must be set before the stream is given.
        /// </summary>
        public SvgRender(SVGExportPropertiesFlags exportflags = SVGExportPropertiesFlags.Default)
        {
            mExportFlags = exportflags;
        }

        public override void InitializeStream(Stream stream)
        {
            // The writer is reset to null before anything else, so passing a null stream puts the
            // render back into scan mode.
            base.InitializeStream(stream);
            m_XmlWriter = null;
            if (stream != null)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // With character checking off, text containing characters that are invalid in XML
                // is written out instead of making the writer throw.
                settings.CheckCharacters = false;
                settings.Encoding = System.Text.Encoding.UTF8;
                if((this.mExportFlags & SVGExportPropertiesFlags.IndentXMLElements)==SVGExportPropertiesFlags.IndentXMLElements)
                    settings.Indent = true;
                else
                    settings.Indent = false;

                // The writer takes the stream as given; EndDraw's Close ends the document on it.
                m_XmlWriter = XmlWriter.Create(stream, settings);
            }
        }

        /// <summary>
        /// Set/Get the path file name for export. Set must call before start render.
        /// </summary>
        public override string PathFileName
        {
            get { return mFullPath; }
            set { 
                // Keeps ImageBinds.ImagePath equal to this path, so both must be set before
                // rendering starts, as the summary says.
                mFullPath = value;
                ImageBinds.ImagePath = mFullPath;
            }
        }

        /// <summary>
        /// Gets if currently the render is on scan mode(real drawing has not started yet but for calculate elements only). 
        /// </summary>
        public override bool IsScanMode
        {
            get
            {
                // The writer exists only after InitializeStream received a stream, so a null
                // writer marks the scan pass.
                return m_XmlWriter == null;
            }
        }

        /// <summary>
        /// Creates a new obcject style.
        /// </summary>
        private class penstyleinfo
        {
            /// <summary>
            /// Opacity and color must match exactly, while widths are compared with the 0.01
            /// tolerance passed to Globals.AreEqual.
            /// </summary>
            public bool Equals(penstyleinfo style)
            {
                return style.opacity == this.opacity && Globals.AreEqual(style.width, this.width, 0.01) && style.color.Equals(this.color);
            }
            /// <summary>
            /// Applies the same test against the render's current pen, converting its width to
            /// pixels first, as the constructor does.
            /// </summary>
            public bool RenderEquals(SvgRender render)
            {
                return render.PenStyle.AlphaBlending == this.opacity && Globals.AreEqual(render.PenStyle.GetPixelWidth(render), width, 0.01) && render.SystemPenColor.Equals(color);
            }
            public penstyleinfo(vdRender render)
            {
                this.color = render.SystemPenColor;
                this.width = render.PenStyle.GetPixelWidth(render);
                this.opacity = render.PenStyle.AlphaBlending;
            }
            /// <summary>
            /// Copies the style values and sets needclose to the caller's choice instead of its
            /// default of true.
            /// </summary>
            public penstyleinfo(penstyleinfo style,bool bneedclose)
            {
                this.color = style.color;
                this.width = style.width;
                this.opacity = style.opacity;
                needclose = bneedclose;
            }
            public double width = 0;
            public System.Drawing.Color color = System.Drawing.Color.Empty;
            public byte  opacity = 255;
            public bool  needclose = true;

        }

        #region XML and texts functions....
        /// <summary>
        /// Thin wrappers over m_XmlWriter; they fail on a null writer, so their callers check
        /// IsScanMode or run only after such a check.
        /// </summary>
        private void WriteStartElement(string str)
        {
            m_XmlWriter.WriteStartElement(str);
        }
        private void WriteAttributeString(string attribute, string value)
        {
            m_XmlWriter.WriteAttributeString(attribute, value);
        }
        private void WriteEndElement()
        {
            m_XmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Builds an SVG point list of x,y pairs separated by spaces, with a trailing space. For
        /// example, (1,2) and (3,4) give "1,2 3,4 ", apart from the digits that the format adds. An
        /// empty list gives an empty string.
        /// </summary>
        private string gPointsToString(gPoints pts, string format)
        {
            string str = "";
            foreach (gPoint pt in pts)
            {
                str += Serializer.DoubleToString(pt.x, format);
                str += ",";
                str += Serializer.DoubleToString(pt.y, format);
                str += " ";
            }
            return str;
        }
        /// <summary>
        /// Writes only the R, G and B channels, for example Color.Red as rgb(255,0,0); alpha is not
        /// included, and opacity goes in its own attribute where it is written.
        /// </summary>
        private string SystemColorToString(System.Drawing.Color color)
        {
            return "rgb("+color.R.ToString()+","+color.G.ToString()+","+color.B.ToString()+")";
        }
        private void WriteCurrentFigureHandleId()
        {
            // The attribute is written even when no figure is open; in that case it holds an empty
            // value.
            if (useWriteExtraInfo)
                WriteAttributeString("idvalue", mCurrentIdValue);
        }

        /// <summary>
        /// Every stroked element gets width then color; WriteActiveWidth does the unit conversion.
        /// </summary>
        private void WritePenStroke()
        {
            WriteActiveWidth();
            WriteActiveStroke();
        }
        #endregion
        /// <summary>
        /// Returns null when As2dMatrix gives null, and callers then write no element. Otherwise it
        /// lists the six values in the order As2dMatrix returns them, inside matrix(...).
        /// </summary>
        private string Matrix2dString(Matrix mat, string format)
        {
            double[] mat2d = mat.As2dMatrix();
            if (mat2d == null) return null;
            return  "matrix(" + Serializer.DoubleToString(mat2d[0], format) +" "+ Serializer.DoubleToString(mat2d[1], format) +" "+ Serializer.DoubleToString(mat2d[2], format) +" "+ Serializer.DoubleToString(mat2d[3], format) +" "+
                    Serializer.DoubleToString(mat2d[4], format) +" "+ Serializer.DoubleToString(mat2d[5], format) + ")";
        }


        /// <summary>
        /// Writes an empty defs element between the scripts and the top group.
        /// </summary>
        private void writedefsAndFonts()
        {
            WriteStartElement("defs");
            WriteEndElement();
        }

        /// <summary>
        /// Gets/Set export properties flag.
        /// Flags that contains: IndentXMLElements, WriteLayerInfo, TextBoundaryPointerEvents, UrlElementLink, ToolTipElement
        /// </summary>
        public SVGExportPropertiesFlags ExportFlags
        {
            get { return this.mExportFlags; }
            set { this.mExportFlags = value; }
        }

        #region Override functions from vdrender....

        /// <summary>
        /// Standard TrueType styles use the family name. Other styles use the font file name
        /// without its folder or extension, so "fonts/simplex.shx" gives "simplex". A null or empty
        /// file name is returned as it is.
        /// </summary>
        private string getFontFileName(grTextStyle style)
        {
            string fontfile = style.FontFile;
            if (style.IsStandardTTF)
            {
                fontfile = style.FontFamily.Name;
            }
            else if (fontfile != null && fontfile != "")
            {
                fontfile = System.IO.Path.GetFileNameWithoutExtension(fontfile);
            }
            return fontfile;
        }
        /// <summary>
        /// Gets the background color property.
        /// </summary>
        /// <remarks>
        /// If render uses an existing background color returns BkColor, otherwise uses base implementation.
        /// </remarks>
        public override System.Drawing.Color BackGroundColor
        {
            get
            {

                // With the flag off, the color comes from the base instead of BkColor.
                if (useExistingBackGroundColor)
                    return BkColor;
                return base.BackGroundColor;
            }
        }
        /// <summary>
        /// Gets the double precision format used on output(example :"0.000")
        /// </summary>
        protected override string DoublePrecisionFormat
        {
            get
            {
                // View-unit output uses the base format; pixel output uses DoublePrecisionFormat2.
                return (useViewCoordsOutput ? base.DoublePrecisionFormat : DoublePrecisionFormat2);
            }
        }
        /// <summary>
        /// Curve resolution for curves to lines drawing implementation.
        /// </summary>
        public override int CurveResolution
        {
            get
            {              
                // Returns a fixed 2000 whatever the base setting is.
                return 2000;
            }
        }
        /// <summary>
        /// Draws a line generic implementation
        /// </summary>
        /// <param name="sender">Initialize drawing sender{ie grKeypoints}</param>
        /// <param name="sp">starting point</param>
        /// <param name="ep">ending point</param>
        public override void DrawLine(object sender, gPoint sp, gPoint ep)
        {
            // Nothing is written during the scan pass.
            if (IsScanMode)
                return;

            // Non-solid line types are handed to the line type when highlight elements are not
            // being drawn. Otherwise the line becomes a two-point list and goes through DrawPLine,
            // so it gets the same section clipping and attributes as a polyline.
            if (!PenStyle.LineType.IsDrawSolid(this) && this.ActiveHighLightFilter == VectorDraw.Render.vdRender.HighLightFilter.WithoutHighLightElements)
            {
                if(!useViewCoordsOutput)
                    PenStyle.LineType.DrawLine3d(sender, this, sp, ep, 0, true);
                else
                    PenStyle.LineType.DrawLine3d(sender, this, sp, ep, 0, true);
            }
            else
            {
                gPoints pts = new gPoints();
                pts.Add(sp);
                pts.Add(ep);
                this.DrawPLine(sender, pts);
            }
        }
        /// <summary>
        /// Pen width in pixels is raised to at least the minimum pen width times DpiY (96), then
        /// multiplied by ScaleMultiplier to reach output units. For example, a pixel width of 0.5
        /// with MinPenWidth 0.01 gives max(0.5, 0.96) = 0.96, and that is multiplied by PixelSize
        /// when view units are written.
        /// </summary>
        private void WriteActiveWidth(bool forcewrite = false)
        {
            double penwidth = this.PenStyle.GetPixelWidth(this);
            this.WriteAttributeString("stroke-width", Serializer.DoubleToString(Math.Max(penwidth,DpiY * Math.Abs(GlobalProperties.MinPenWidth)) * ScaleMultiplier, this.DoublePrecisionFormat));
        }
        private void WriteActiveStroke(bool forcewrite = false)
        {
            {
                this.WriteAttributeString("stroke", this.SystemColorToString(this.SystemPenColor));
            }
        }

        /// <summary>
        /// Fills use the current pen color, so a filled shape and its outline share one color.
        /// </summary>
        private void WriteActiveFill()
        {
            WriteAttributeString("fill", SystemColorToString(this.SystemPenColor));
        }
        /// <summary>
        /// Maps AlphaBlending from 0..255 to 0..1; for example, 128 gives about 0.502 and 255 gives
        /// 1.
        /// </summary>
        private void WriteActiveOpacity(bool forcewrite = false)
        {
            this.WriteAttributeString("opacity", Serializer.DoubleToString(this.PenStyle.AlphaBlending / 255.0, DoublePrecisionFormat2));
        }


        /// <summary>
        /// Opens the figure's g element, which stays open until EndWriteElementInfo. With a URL and
        /// UrlElementLink, it also opens an a element inside it, so two elements are then left
        /// open.
        /// </summary>
        private void StartWriteElementInfo(object obj)
        {
            WriteStartElement("g");
            if (useWriteExtraInfo)
            {
                WriteAttributeString("onmouseover", "element_mouseover(evt)");
                WriteAttributeString("onmouseout", "element_onmouseout(evt)");
                WriteAttributeString("onmousemove", "element_onmousemove(evt)");
                WriteAttributeString("pointer-events", "visiblePainted");

                WriteAttributeString("typename", obj.GetType().Name);

                IVDHandle handleobj = obj as IVDHandle;
                if (handleobj != null)
                {
                    // Stored so that each element drawn inside this figure can carry it as
                    // idvalue.
                    mCurrentIdValue = handleobj.HandleId.ToString();
                    this.WriteAttributeString("id", handleobj.HandleId.ToString());
                }

                IToolTip tooltip = obj as IToolTip;
                // The vd_tooltip attribute is written only with extra info on; the title element
                // in EndWriteElementInfo depends on the ToolTipElement flag instead.
                if (tooltip != null && tooltip.ToolTip != "")
                    WriteAttributeString("vd_tooltip", tooltip.ToolTip);
            }

            if ((mExportFlags & SVGExportPropertiesFlags.WriteLayerInfo) == SVGExportPropertiesFlags.WriteLayerInfo)
            {
                ISupport_grLayer layeredobj = obj as ISupport_grLayer;
                if (layeredobj != null)
                {
                    IgrLayer layer = layeredobj.Layer;
                    if (layer != null)
                        WriteAttributeString("vd_layer", layer.Name);
                }
            }
            IUrl url = obj as IUrl;
            if (url != null && url.URL != "")
            {
                if(useWriteExtraInfo)
                    WriteAttributeString("vd_url", url.URL);
                if ((mExportFlags & SVGExportPropertiesFlags.UrlElementLink) == SVGExportPropertiesFlags.UrlElementLink)
                {
                    WriteStartElement("a");
                    // Writes xlink:href; the xlink prefix resolves to the namespace declared on
                    // the svg root in StartDraw.
                    m_XmlWriter.WriteAttributeString("xlink", "href", null, url.URL);
                }
            }
        }
        /// <summary>
        /// Mirrors StartWriteElementInfo. It first closes the a element under the same URL and flag
        /// test, then adds the title inside the g after the figure's content, and finally closes
        /// the g.
        /// </summary>
        private void EndWriteElementInfo(object obj)
        {
            IUrl url = obj as IUrl;
            if (url != null && url.URL != "")
                if ((mExportFlags & SVGExportPropertiesFlags.UrlElementLink) == SVGExportPropertiesFlags.UrlElementLink)
                    WriteEndElement();

            // Clearing the id stops elements drawn after this figure from carrying its handle.
            if (useWriteExtraInfo)
                mCurrentIdValue = "";
            if ((mExportFlags & SVGExportPropertiesFlags.ToolTipElement) == SVGExportPropertiesFlags.ToolTipElement)
            {
                IToolTip tooltip = obj as IToolTip;
                if (tooltip != null && tooltip.ToolTip != "")
                {                    
                    WriteStartElement("title");
                    m_XmlWriter.WriteString(tooltip.ToolTip);
                    WriteEndElement();
                }
            }
            WriteEndElement();
        }
        /// <summary>
        /// The group is written before the base push, so it encloses everything drawn for the
        /// figure.
        /// </summary>
        public override VectorDraw.Render.vdRender.DrawStatus PushDrawFigureList(object obj)
        {
            if (!IsScanMode && obj != null)
                this.StartWriteElementInfo(obj);
            return base.PushDrawFigureList(obj);
        }
        /// <summary>
        /// Peeks at the figure before the base pops it, because after the pop it is gone; the group
        /// is then closed after the base call, in the reverse order of the push.
        /// </summary>
        public override VectorDraw.Render.vdRender.DrawStatus PopDrawFigureList()
        {
            object obj = null;
            if (this.DrawFigureList.Count > 0)
                obj = (this.DrawFigureList.Peek());
            VectorDraw.Render.vdRender.DrawStatus ret = base.PopDrawFigureList();
            if (!IsScanMode && obj!=null)
                this.EndWriteElementInfo(obj);
            return ret;
        }
        /// <summary>
        /// Maps view points to output. It is identity when view units are written, and the pixel
        /// matrix otherwise.
        /// </summary>
        private Matrix View2OutputMatrix
        {
            get
            {
                if(useViewCoordsOutput)
                    return Matrix.Identity;
                return this.View2PixelMatrix;
            }
        }
        /// <summary>
        /// Maps world points to output: CurrentMatrix in view-unit mode, World2Pixelmatrix in pixel
        /// mode.
        /// </summary>
        private Matrix World2OutputMatrix
        {
            get
            {
                if(useViewCoordsOutput)
                    return this.CurrentMatrix;
                return this.World2Pixelmatrix;
            }
        }
        /// <summary>
        /// Converts pixel lengths such as pen width into output units: 1 when writing pixels, and
        /// PixelSize when writing view units.
        /// </summary>
        private double ScaleMultiplier
        {
            get
            {
                if (!useViewCoordsOutput)
                    return 1;
                return PixelSize;
            }
        }

        /// <summary>
        /// Gets the Y resolution of the device context .
        /// </summary>
        /// <remarks>
        /// Default implementation :return vdRender.Resolution.
        /// </remarks>
        public override float DpiY
        {
            get
            {
                // Follows Resolution, so it is 96 here.
                return Resolution;
            }
        }
        /// <summary>
        /// Sets/Gets the desired resolution(dpi) ,i.e SVG file line width.
        /// </summary>
        /// <remarks>
        /// Default implementation  :96.
        /// </remarks>
        public override int Resolution
        {
            // The getter always returns 96 whatever was set, while the setter still stores the
            // value in the base.
            get
            {
                return 96;
            }
            set
            {
                base.Resolution = value;
            }
        }

        /// <summary>
        /// Start abstract drawing method.
        /// </summary>
        /// <param name="updateproperties">flag that indicates if should update properties</param>
        public override void StartDraw(bool updateproperties)
        {
            // The properties are updated before the header is written, so the viewBox uses current
            // clip bounds and size.
            if (updateproperties)
                UpdateProperties();

            if (!IsScanMode)
            {
                // Header elements must come first: the root with its namespaces, then the scripts,
                // the defs and the top group that all drawing goes into.
                m_XmlWriter.WriteStartDocument();
                m_XmlWriter.WriteStartElement("svg", "http://www.w3.org/2000/svg");
                m_XmlWriter.WriteAttributeString("xmlns", "xlink", null, "http://www.w3.org/1999/xlink");
                m_XmlWriter.WriteAttributeString("xmlns", "ev", null, "http://www.w3.org/2001/xml-events");

                WriteAttributeString("version", "1.1");
                WriteAttributeString("baseProfile", "full");
                // The clip bounds, mapped to output space, become the viewBox. The width and
                // height attributes give the pixel size, and preserveAspectRatio none stretches
                // the viewBox onto that size.
                Box clip = ClipBounds.ToBox();
                clip.TransformBy(this.View2OutputMatrix);
                WriteAttributeString("viewBox", Serializer.DoubleToString(clip.Min.x, DoublePrecisionFormat) + " "
                        + Serializer.DoubleToString(clip.Min.y, DoublePrecisionFormat) + " "
                        + Serializer.DoubleToString(clip.Width, DoublePrecisionFormat) + " "
                        + Serializer.DoubleToString(clip.Height, DoublePrecisionFormat));
                WriteAttributeString("width", Width.ToString());
                WriteAttributeString("height", Height.ToString());
                WriteAttributeString("preserveAspectRatio", "none");
                WriteAttributeString("stroke-linecap", "round");
                WriteAttributeString("stroke-linejoin", "round");
                // The evenodd rule makes inner rings of a polygon cut holes.
                WriteAttributeString("fill-rule", "evenodd");

                if (useWriteExtraInfo)
                {
                    // Init is expected to be defined by the scripts referenced or embedded below.
                    WriteAttributeString("onload", "Init(evt)");
                    if (javaList != null)
                    {
                        foreach (string script in javaList)
                        {
                            WriteStartElement("script");
                            WriteAttributeString("type", "text/ecmascript");
                            string text = null;
                            if (embedScripts)
                            {
                                // When the resource lookup gives null, the script element falls
                                // back to referencing the file by name.
                                text = ResourcesEx.GetJavaScript(script);
                            }
                            if (text != null)
                                m_XmlWriter.WriteCData(text);
                            else
                                m_XmlWriter.WriteAttributeString("xlink", "href", null, script);
                            WriteEndElement();
                        }
                    }
                }
                writedefsAndFonts();

                WriteStartElement("g");
                if (useWriteExtraInfo)
                    WriteAttributeString("id", "vd_top_graphics");
                // View units have y up, while SVG has y down. scale(1,-1) mirrors, and
                // translate(0,t) with t = -2*(minY + height/2) maps the box back onto itself. With
                // minY 10 and height 20, t is -40, so y 10 goes to -(10-40) = 30 and y 30 goes to
                // 10.
                if (useViewCoordsOutput)
                    WriteAttributeString("transform", "scale(1,-1)" + "  " + "translate(0," + Serializer.DoubleToString(-(clip.Min.y + clip.Height / 2) * 2.0, DoublePrecisionFormat) + ")");
                else
                    WriteAttributeString("transform", "translate(0,0)");
            }
                      
            // The base start runs after the header, so any element written from here on lands
            // inside the top group.
            base.StartDraw(updateproperties);
        }
        /// <summary>
        /// End drawing abstract method.
        /// </summary>
        public override void EndDraw()
        {
            // If drawing never started, the writer is left untouched.
            if(!Started)
                return;
            base.EndDraw();
            if (IsScanMode)
                return;
            // The two end calls close the top group and the svg root; this assumes every figure
            // and clip group was popped before.
            WriteEndElement();
            WriteEndElement();
            m_XmlWriter.WriteEndDocument();

            // Closing flushes the writer's buffered output to the stream.
            m_XmlWriter.Close();
        }


        /// <summary>
        /// Update clipping generic implemetation.
        /// </summary>
        /// <param name="ispop">Indicates if should push or pop of the clipping.View pending blocking details for this method.</param>
        /// <remarks>
        /// Clipping region must refer to ClippingRegion and ClippingArea properties to correctly update.
        /// </remarks>
        public override void OnUpdateClipping(bool ispop)
        {
            // A push writes a clipPath with one path per region polygon and then opens a g that
            // uses it, which stays open until the matching pop closes it.
            if (IsScanMode || !Started)
                return;
            vdArray<gPoints> pointslist = this.ClippingRegion.GetPolygons();
            if (pointslist == null)
            {
                return;
            }
            if (ispop)
            {
                clipid--;
                WriteEndElement();
                return;
            }

            clipid++;
            WriteStartElement("clipPath");
            // Ids run clipId1, clipId2 and so on, taken from pathid, which never goes back.
            string id = ("clipId" + pathid.ToString());
            pathid++;
            WriteAttributeString("id", id);

            foreach (gPoints pts in pointslist)
            {
                // Clip polygons are in view coordinates, so only the view-to-output matrix
                // applies.
                gPoints newpts = View2OutputMatrix.Transform(pts, false);
                WriteStartElement("path");
                // After M, further pairs are implicit line-to commands, and z closes each ring;
                // for example, "M0,0 4,0 4,3  z" is a triangle.
                WriteAttributeString("d", "M" + this.gPointsToString(newpts, this.DoublePrecisionFormat) + " z"); 
                WriteEndElement();
            }
            WriteEndElement();

            WriteStartElement("g");
            WriteAttributeString("clip-path", "url(#" + id + ")");
        }

        /// <summary>
        /// Draws a line in pixel view coordinates(without any transformation).
        /// </summary>
        /// <param name="sender">initialize drawing sender {ie grKeypoints}</param>
        /// <param name="p1">first point</param>
        /// <param name="p2">second point</param>
        public override void ClipPixelLineDraw(object sender, gPoint p1, gPoint p2)
        {
            // The points are already pixel coordinates, so the line is written only in pixel
            // output mode; in view-unit mode this method writes nothing.
            if (IsScanMode)
                return;
            if (useViewCoordsOutput)
                return;
            gPoints pts = new gPoints();
            pts.Add(p1);
            pts.Add(p2);
            WriteStartElement("polyline");
            this.WriteCurrentFigureHandleId();
            this.WritePenStroke();
            WriteAttributeString("fill", "none");
            WriteAttributeString("points", gPointsToString(pts, DoublePrecisionFormat));
            WriteEndElement();
        }
        /// <summary>
        /// Draws a polyling in world coordinates ,transformed with the current transformation matrix.
        /// </summary>
        /// <param name="sender">initialize drawing sender{ie grKeypoints}</param>
        /// <param name="points">points to draw</param>
        public override void DrawPLine(object sender, gPoints points)
        {
            if (IsScanMode)
                return;
            // Non-solid line types are handed to the line type when highlight elements are not
            // being drawn, as in DrawLine.
            if (!this.PenStyle.LineType.IsDrawSolid(this) && this.ActiveHighLightFilter == HighLightFilter.WithoutHighLightElements)
            {
                this.PenStyle.LineType.DrawPLine3d(sender, this, points,0);
            }
            else
            {
                gPoints pts = new gPoints();
                // A copy is made, so the transforms below do not change the caller's points.
                pts.AddRange(points);

                // Section clipping works in world space. Points go from ECS to world, the clip may
                // split them into several pieces, and each piece then goes back to ECS and on to
                // output as its own polyline.
                if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On
                    && this.SectionClips != null && this.SectionClips.Count > 0)
                {
                    if (mEcs2WorldMatrix != null)
                        mEcs2WorldMatrix.Transform(pts);
                    vdArray<gPoints> pointslist = new vdArray<gPoints>(new gPoints[] { pts });

                    this.SectionClips.CLipPoints(pointslist);
                    // A polyline cut away entirely by the sections writes nothing.
                    if (pointslist.Count == 0)
                        return;
                    foreach (gPoints pt in pointslist)
                    {
                        if (mWorld2EcsMatrix != null)
                            mWorld2EcsMatrix.Transform(pt);
                        this.World2OutputMatrix.Transform(pt);

                        WriteStartElement("polyline");
                        this.WriteCurrentFigureHandleId();
                        WritePenStroke(); WriteAttributeString("fill", "none");
                        this.WriteActiveOpacity();
                        WriteAttributeString("points", gPointsToString(pt, DoublePrecisionFormat));
                        WriteEndElement();
                    }
                }
                else
                {
                    this.World2OutputMatrix.Transform(pts);

                    WriteStartElement("polyline");
                    this.WriteCurrentFigureHandleId();
                    WritePenStroke(); WriteAttributeString("fill", "none");
                    this.WriteActiveOpacity();
                    WriteAttributeString("points", gPointsToString(pts, DoublePrecisionFormat));
                    WriteEndElement();
                }
            }
        }
        /// <summary>
        /// Clears the current window with specific color.
        /// </summary>
        /// <param name="color">Color.</param>
        /// <param name="applyGradient">specifies if color should apply per screen gradient .</param>
        public override void Clear(System.Drawing.Color color, bool applyGradient)
        {
            // The base clear runs even in scan mode; only the SVG output is skipped there.
            base.Clear(color, applyGradient);
            if (IsScanMode)
                return;
            // An empty color writes no background.
            if (vdRender.IsColorEmpty(color))
                return;
            WriteStartElement("polygon");
            gPoints pts = new gPoints();
            // A polygon over the corners of ClipBounds, in view coordinates, fills the whole
            // visible area.
            pts.AddRange(this.ClipBounds.ToBox());
            this.View2OutputMatrix.Transform(pts);
            WriteAttributeString("points", gPointsToString(pts, DoublePrecisionFormat));
            WriteAttributeString("fill",SystemColorToString(color));           
            WriteAttributeString("stroke", "none");
            WriteEndElement();
        }
        /// <summary>
        /// Draws a solid polygon
        /// </summary>
        /// <param name="sender">initialize drawing sender{ie grKeypoints}</param>
        /// <param name="inpoints">points to draw</param>
        /// <param name="ptype">Polygon Type</param>
        public override void DrawSolidPolygon(object sender, gPoints inpoints, PolygonType ptype)
        {
            // The image pattern is tried first, because it also handles scan mode by registering
            // the image; a textured polygon never reaches the plain fill.
            if (DrawImagePattern(sender, inpoints, ptype))
                return;
            if (IsScanMode)
                return;
            // Section clipping may change both the points and the polygon type, and a false result
            // means nothing is left to draw.
            if (!SectionClipPoints(ref inpoints, ref ptype, true))
                return;

            // Without a material, fill styles other than solid and null are drawn as hatches by
            // grHatch. Triangle strips are first turned into a plain point list.
            if (PenStyle.MaterialBind == null  && PenStyle.PrintingExtra != null && PenStyle.PrintingExtra.FillStyle != PSFillStyleFlag.LFSolid && PenStyle.PrintingExtra.FillStyle != PSFillStyleFlag.LFNull)
            {
                gPoints pts = inpoints;
                if (ptype == vdRender.PolygonType.TRIANGLE_STRIP)
                    pts = gPoints.gPointsFromTriangleStrip(inpoints);
                grHatch.FillPolygon(sender, this, PenStyle.PrintingExtra.FillStyle, pts);
                return;
            }


            // The second argument passes whether the points form a triangle strip.
            gPoints scaledpts = World2OutputMatrix.Transform(inpoints, ptype == vdRender.PolygonType.TRIANGLE_STRIP);

            WriteStartElement("polygon");
            WriteActiveOpacity();
            WriteActiveFill();
            WriteAttributeString("stroke", "none");
            this.WriteCurrentFigureHandleId();
            WriteAttributeString("points", gPointsToString(scaledpts, DoublePrecisionFormat));
            WriteEndElement();
        }
        /// <summary>
        /// Draw outline text
        /// </summary>
        /// <param name="sender">initialize drawing sender</param>
        /// <param name="style">style to draw</param>
        /// <param name="extra">extra text style information</param>
        /// <param name="str">text to draw</param>
        private void DrawOutLineText(object sender, grTextStyle style, grTextStyleExtra extra, string str)
        {
            // Tries the style's SHX and TrueType drawers first. If neither takes the string, each
            // glyph's outline segments are drawn as a grHatch under a local matrix, which advances
            // by each glyph's advance.
            if (style.DrawSHXString(sender, this, extra, str))
                return;
            if (style.DrawTTFString(sender, this, extra,  str))
                return;
            char[] charCodes = style.StringToCharArray(str, true);

            Matrix locMat = new Matrix();
            for (int i = 0; i < charCodes.Length; i++)
            {
                char charcode = charCodes[i];
                switch (charcode)
                {
                    // Line-break characters are skipped without advancing the position.
                    case '\n':
                    case '\r':
                        continue;
                }
                // The current glyph offset is pushed before the glyph and popped before the
                // advance is added, so each glyph gets only the sum of the earlier advances.
                this.PushMatrix(locMat);
                TrueTypeAnalyzer.ShapeInfo shapeinfo = style.getShapeInfo(charcode, null);
                if (shapeinfo != null)
                {
                    grHatch overlay = new grHatch();
                    foreach (gPoints pts in shapeinfo.mlinesegments)
                    {
                        if (pts.Count > 1)
                            overlay.Childs.AddItem(new grPLine() { Points = pts });
                    }
                    overlay.Draw(this);
                    this.PopMatrix();
                    locMat.TranslateMatrix(shapeinfo.advance_x, shapeinfo.advance_y);
                }
                else
                    this.PopMatrix();
            }
        }
        /// <summary>
        /// Draws a string.
        /// </summary>
        /// <param name="sender">initialize drawing sender{ie grKeypoints}</param>
        /// <param name="style">Style used to draw</param>
        /// <param name="extra">Extra formatting information</param>
        /// <param name="str">string to draw</param>
        /// <param name="textBox">text bounding box</param>
        public override void DrawString(object sender, grTextStyle style, grTextStyleExtra extra, string str, Box textBox)
        {
            // The effective style is resolved from extra first, and a null extra falls back to the
            // style's own.
            style = style.GlobalStyle(extra);
            if (extra == null)
                extra = style.Extra;

            if (IsScanMode)
            {
                return;
            }

            // If the text origin lies in a hidden section, the whole string is dropped.
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On
                    && this.SectionClips != null && this.SectionClips.Count > 0 &&
                    !this.IsSectionVisible(mEcs2WorldMatrix.Transform(new gPoint())))
            {
                return;
            }

            // An explicit text box wins; otherwise the box is computed from the string and
            // formatting.
            Box txtbox = new Box(textBox != null ? textBox : style.GetBaseTextBox(str, extra));

            // Only standard TrueType fonts are written as text with a font-family; all other
            // styles are drawn as outlines.
            bool dooutline = !style.IsStandardTTF;
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On
                   && this.SectionClips != null && this.SectionClips.Count > 0)
            {
                gPoints pts = txtbox.TogPoints();
                pts.makeClosed();
                if (mEcs2WorldMatrix != null)
                    mEcs2WorldMatrix.Transform(pts);
                // Text that is fully cut away is dropped, while text that is partly cut is
                // switched to outline drawing, whose lines pass through the section clipping in
                // DrawPLine.
                ClipTestFlag ret = this.SectionClips.CLipPoints(pts);
                if (ret == ClipTestFlag.NothingLeft)
                    return;
                else if (ret == ClipTestFlag.SomethingLeft)
                    dooutline = true;
            }

            // Decoration lines are drawn in text space through DrawLine. The underline sits at
            // -1.2*Ascent - TopLeftOffsetY, so Ascent 1 with offset 0 gives y -1.2, just below the
            // baseline at -Ascent.
            if (extra.IsUnderLine)
            {
                this.DrawLine(this, new gPoint(txtbox.Left, -style.Ascent * 0.2 - style.Ascent - style.TopLeftOffsetY), new gPoint(txtbox.Right, -style.Ascent * 0.2 - style.Ascent - style.TopLeftOffsetY));
            }
            if (extra.IsStrikeOut)
            {
                this.DrawLine(this, new gPoint(txtbox.Left, (txtbox.Top + txtbox.Bottom) / 2), new gPoint(txtbox.Right, (txtbox.Top + txtbox.Bottom) / 2));
            }
            if (extra.IsOverLine)
            {
                // The overline sits at 1.2*Ascent - Ascent - TopLeftOffsetY, so Ascent 1 with
                // offset 0 gives y 0.2.
                this.DrawLine(this, new gPoint(txtbox.Left, style.Ascent * 1.2 - style.Ascent - style.TopLeftOffsetY), new gPoint(txtbox.Right, style.Ascent * 1.2 - style.Ascent - style.TopLeftOffsetY));
            }

            // The hidden polygon over the text box catches pointer events for the text, and the
            // text element itself is marked with pointer-events none below.
            if ((mExportFlags & SVGExportPropertiesFlags.TextBoundaryPointerEvents) == SVGExportPropertiesFlags.TextBoundaryPointerEvents)
            {
                gPoints pts = new gPoints();

                {
                    pts.AddRange(txtbox);
                    World2OutputMatrix.Transform(pts);
                    WriteStartElement("polygon");
                    WriteCurrentFigureHandleId();
                    WriteActiveFill();
                    WriteAttributeString("stroke", "none");

                    WriteAttributeString("points", gPointsToString(pts, DoublePrecisionFormat));
                    WriteAttributeString("pointer-events", "painted");
                    WriteAttributeString("visibility", "hidden");
                    WriteEndElement();
                }
            }


            if (dooutline)
            {
                this.DrawOutLineText(sender, style, extra, str);
                return;
            }



            string matrixstr = null;
            Matrix locMat = new Matrix();
            // Glyphs are written with font-size 1, so this matrix supplies the em-height scale, turns
            // SVG's y-down glyphs to the text's y up and moves the baseline to -Ascent before the
            // current and view transforms are applied.
            locMat.ScaleMatrix(style.EmHeight, -style.EmHeight, 1);
            locMat.TranslateMatrix(style.TopLeftOffsetX, -(style.TopLeftOffsetY + style.Ascent));
            locMat.Multiply(CurrentMatrix);
            locMat.Multiply(this.View2OutputMatrix);
            // The transform uses the eight-digit format, because its values multiply font-size 1
            // and small rounding would move the glyphs visibly.
            matrixstr = this.Matrix2dString(locMat, DoublePrecisionFormat8);
            
            // A matrix without a 2D form writes no text.
            if (matrixstr == null)
                return;



            WriteStartElement("text");

            if ((mExportFlags & SVGExportPropertiesFlags.TextBoundaryPointerEvents) == SVGExportPropertiesFlags.TextBoundaryPointerEvents)
            {
                WriteAttributeString("pointer-events", "none");
            }

            WriteCurrentFigureHandleId();
            WriteAttributeString("transform", matrixstr);
            string fontfile = this.getFontFileName(style);
            WriteAttributeString("font-family", fontfile);
            WriteActiveFill();
            WriteAttributeString("stroke", "none");
            WriteAttributeString("font-size",  "1.0");

            str = new string(style.StringToCharArray(str,false));
            m_XmlWriter.WriteString(str);

            WriteEndElement();
        }
        /// <summary>
        /// Gets the desired image format with png as default.
        /// </summary>
        public override ImageFormat imageFormat
        {
            get
            {
                return ImageFormat.Png;
            }
        }
        /// <summary>
        /// Returns true when the polygon was handled. In scan mode the material is only registered
        /// with ImageBinds, and in draw mode PureDrawImagePattern draws it. Without a valid
        /// material it returns false and the caller fills normally.
        /// </summary>
        private bool DrawImagePattern(object sender, gPoints inpoints, VectorDraw.Render.vdRender.PolygonType ptype)
        {
            if (PenStyle.MaterialBind == null || !PenStyle.MaterialBind.IsValid())
                return false; 
            if (IsScanMode)
            {
                this.ImageBinds.AddImage(sender, PenStyle.MaterialBind);
                return true;
            }

            return PureDrawImagePattern(sender, inpoints, ptype);
        }
        /// <summary>
        /// Draws an image .
        /// </summary>
        /// <param name="sender">initialize drawing sender{ie grKeypoints}</param>
        /// <param name="cImage">Image to draw.</param>
        /// <param name="cWidth">specified scale for width</param>
        /// <param name="cHeight">specified scale for height</param>
        /// <remarks>
        /// Writes an image element referencing the exported image file, clipped by the active section clips when needed.
        /// </remarks>
        public override void DrawImage(object sender, ImageBind cImage, double cWidth, double cHeight)
        {
            // The scan pass only registers the image; the draw pass later looks up its name from
            // ImageBinds.
            if (IsScanMode)
            {
                this.ImageBinds.AddImage(sender, cImage);
                return;
            }

            string imgname = this.ImageBinds.getImageName(sender, cImage);
            // When ImageBinds has no name for the image, nothing is written.
            if (imgname == null)
                return;

            // SVG draws the image in a unit square with its top row at y 0. This matrix stretches it
            // to cWidth by cHeight and flips it about its middle, so that the top row lies at cHeight.
            Matrix addscal = new Matrix();

            // With cHeight 10, unit y 0 moves to -0.5, becomes 5 after the scale and 10 after the
            // last translate, while y 1 ends at 0. Unit x 1 ends at cWidth.
            addscal.TranslateMatrix(0, -0.5);
            addscal.ScaleMatrix(cWidth, -cHeight);
            addscal.TranslateMatrix(0, cHeight * 0.5);

            addscal.Multiply(CurrentMatrix);

            // The view-to-output matrix is applied last, after the image's own scale and
            // CurrentMatrix.
            string transformstr = this.Matrix2dString(addscal* this.View2OutputMatrix, DoublePrecisionFormat8);
            if (transformstr == null)
                return;

            bool needpop = false;

            // Section clipping is applied to the image rectangle by pushing it as a clip region
            // around the element, but not for images drawn from a pattern fill.
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On
                && !this.DrawImageFrom_PureDrawImagePattern
                && this.SectionClips != null && this.SectionClips.Count > 0)
            {
                gPoints rectpts = new gPoints(new gPoint[]{
                            new gPoint(0,0),
                            new gPoint(cWidth,0),
                            new gPoint(cWidth,cHeight),
                            new gPoint(0,cHeight)});

                vdRender.PolygonType polygonType = vdRender.PolygonType.REGULAR;

                // An image rectangle fully removed by the sections is not written.
                if (!this.SectionClipPoints(ref rectpts, ref polygonType, true))
                    return;

                this.PushClipPerigram(this.CurrentMatrix, rectpts, GpcWrapper.ClippingOperation.INTERSECTION);

                needpop = true;
            }


            WriteStartElement("image");
            WriteAttributeString("transform", transformstr);
            WriteAttributeString("pointer-events", "all");
            WriteCurrentFigureHandleId();

            // The element is a unit square, and the transform above gives it its size and
            // position.
            WriteAttributeString("width", "1");
            WriteAttributeString("height", "1");
            WriteAttributeString("x", "0");
            WriteAttributeString("y", "0");
            // The reference is relative to the SVG file, built from the registered name and the
            // export image extension.
            m_XmlWriter.WriteAttributeString("xlink", "href", null, "./" + imgname + ImageExtension);
            WriteAttributeString("preserveAspectRatio", "none");
            WriteEndElement();

            // Pops the clip region pushed above, so clip pushes and pops stay balanced.
            if (needpop)
                this.PopClipPerigram();

        }
        /// <summary>
        /// Draws and Image at a polygon with a rotation angle and specified scale.
        /// </summary>
        /// <param name="sender">initialize drawing sender{ie grKeypoints}</param>
        /// <param name="cImage">Image to drawl</param>
        /// <param name="angle">rotation angle(per radians)</param>
        /// <param name="scale">scale on x-,y-,z-axises</param>
        /// <param name="inpoints">inpoints to draw</param>
        /// <remarks>
        /// Generic implementation . Creation of a temporary vdGdiPenStyle, set it into vdRender renderer and draw the polygon with DrawSolidPolygon.
        /// </remarks>
        public override void DrawImagePolygon(object sender, ImageBind cImage, double angle, Vector scale, gPoints inpoints)
        {
            // A copy of the pen with the image as its material lets DrawSolidPolygon hand the
            // polygon to DrawImagePattern.
            vdGdiPenStyle pstyle = new vdGdiPenStyle();
            pstyle.CopyFrom(this.PenStyle);
            pstyle.MaterialBind = cImage;
            Matrix mat = new Matrix();
            mat.ScaleMatrix(cImage.Width * scale.x, cImage.Height * scale.y, scale.z);
            mat.RotateZMatrix(angle);
            // The material matrix is the inverse of scaling by image size times scale and then
            // rotating, so it maps drawing space to image units. At angle 0, a 100x50 image at
            // scale 1 maps the point (100,50) to (1,1).
            pstyle.MaterialMatrix = mat.GetInvertion();
            pstyle.color = System.Drawing.Color.White;
            // The temporary pen is pushed only around this one polygon and popped right after,
            // leaving the caller's pen unchanged.
            this.PushPenstyle(pstyle);
            this.DrawSolidPolygon(sender, inpoints, VectorDraw.Render.vdRender.PolygonType.REGULAR);
            this.PopPenstyle();
        }



        #endregion
    }
}
