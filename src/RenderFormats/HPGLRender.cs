/*
 * Writes the renderer's drawing calls as HP-GL plotter commands, in ASCII text, to the stream
 * passed to InitializeStream. With no stream the renderer is in scan mode, where every drawing
 * call returns before writing and only a local started flag is kept. IntializePaper builds
 * hpglMatrix, which PointToString applies last to turn view coordinates into rounded integer
 * plotter units. Polylines, line segments, image frames and fallback text outlines all reach
 * PointsToString, which writes pen-up, pen-down and absolute-move commands. StartDraw writes the
 * setup sequence and pushes an identity matrix, which EndDraw pops after lifting the pen and
 * writing PG.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using System.IO;
using System.Drawing;

using VectorDraw.Geometry;
using VectorDraw.Generics;
using VectorDraw.Render;
using VectorDraw.DrawElements;
using VectorDraw.Serialize;

namespace RenderFormats
{
    public class HPGLRender : RenderFormat
    {
        public const string Description = "HP-GL";

        public const string Extension = "HPG";

        /// <summary>
        /// Output writer. A null value is scan mode, as IsScanMode reports, and each drawing
        /// override checks this before writing.
        /// </summary>
        StreamWriter mStream;
        /// <summary>
        /// Consulted only in scan mode, where Started answers from this flag instead of from
        /// base.Started.
        /// </summary>
        bool started = false;

        public override bool IsScanMode
        {
            get
            {
                return mStream == null;
            }
        }

        public override bool StreamToFile(MemoryStream stream, string filename)
        {
            return base.StreamToFile(stream, filename);
        }

        public override void InitializeStream(Stream stream)
        {
            base.InitializeStream(stream);

            // Cleared first, so calling this with a null stream puts the renderer back into scan
            // mode.
            mStream = null;

            if (stream != null)
            {
                // ASCII encoding writes characters outside ASCII as '?', and AutoFlush passes each
                // Write straight on to the underlying stream.
                mStream = new StreamWriter(stream, UnicodeEncoding.ASCII, 4096);
                mStream.AutoFlush = true;
            }
        }

        /// <summary>
        /// Only stored and returned by PathFileName; none of the writing code reads it.
        /// </summary>
        string mFullPath = "";

        public override string PathFileName
        {
            get
            {
                return mFullPath;

            }
            set
            {
                mFullPath = value;
            }
        }

        /// <summary>
        /// Set by IntializePaper and applied last, by PointToString, to every coordinate that is
        /// written.
        /// </summary>
        Matrix hpglMatrix = new Matrix();

        public HPGLRender()
        {

        }

        public override void IntializePaper(gPoint upperleft, double width, double height)
        {
            // ratio is view units per paper unit of height, and toHpGlInch makes one paper unit 40
            // plotter units. Example: ViewSize 200 and height 100 give ratio 2 and toHpGlInch 20.
            double ratio = ViewSize / height;

            double toHpGlInch = 40 / ratio;

            // The origin is moved to the lower-left corner of the view so that plotter coordinates
            // start at zero there. Translation is applied after scaling, so the offsets are
            // already in plotter units. The paper width times ratio is the view's width in view units.
            double left = (ViewCenter.x - width * ratio / 2) * toHpGlInch;
            // Continuing the example with ViewCenter (50,30) and width 150: left = (50 - 150) * 20
            // = -2000 and bottom = (30 - 100) * 20 = -1400, so view point (-100,-70) lands at
            // plotter 0,0.
            double bottom = (ViewCenter.y - (ViewSize / 2)) * (toHpGlInch);

            // Reset before composing, so that repeated calls do not stack transforms.
            hpglMatrix.IdentityMatrix();

            hpglMatrix.ScaleMatrix(toHpGlInch, toHpGlInch, 1.0);
            hpglMatrix.TranslateMatrix(-left, -bottom, 0.0);

        }

        string PointToString(gPoint pt)
        {
            gPoint viewpt = hpglMatrix.Transform(pt);
            return DoubleToString(viewpt.x) + "," + DoubleToString(viewpt.y);

        }

        string DoubleToString(double value)
        {
            // Adds just under one half and then truncates. So 2.6 becomes 3 and 2.5 becomes 2.
            // Because the cast truncates toward zero, negative values move up, for example -1.7
            // becomes -1.
            return ((int)(value + 0.49999)).ToString();
        }

        /// <summary>
        /// For points A, B, C this writes PU,Ax,Ay;PD;PA,Bx,By;PA,Cx,Cy;PU; so the pen travels up
        /// to the first point and draws down through the rest.
        /// </summary>
        void PointsToString(gPoints points, Matrix matrixToView)
        {
            if (points == null)
                return;

            // Empty lists and single points write nothing, so a lone point is never plotted.
            if (points.Count < 2)
                return;

            gPoints viewpts = new gPoints();
            viewpts.AddRange(points);

            // matrixToView takes the points to view space, and PointToString then applies
            // hpglMatrix to each one.
            if (matrixToView != null)
                matrixToView.Transform(viewpts);

            bool ismove = true;

            mStream.Write("PU,");

            foreach (gPoint vp in viewpts)
            {
                if (!ismove)
                    mStream.Write("PA,");

                mStream.Write(PointToString(vp));
                mStream.Write(";");

                if (ismove)
                    mStream.Write("PD;");

                ismove = false;
            }

            mStream.Write("PU;");
        }

        public override bool IsWire2d
        {
            get
            {
                return true;
            }
        }

        public override int CurveResolution
        {
            get
            {
                return 2000;
            }
        }

        public override float DpiY
        {
            get
            {
                // 1016 is 40 × 25.4, so PenStyleChanged turns 40 pixels of width into one
                // millimetre.
                return 1016;
            }
        }

        public override void Clear(Color color, bool applyGradient)
        {

        }

        public override bool Started
        {
            get
            {
                if (IsScanMode)
                    return started;

                return base.Started;
            }
        }

        public override void StartDraw(bool updateproperties)
        {
            // Scan mode only marks the pass as started. Nothing is written and no matrix is
            // pushed.
            if (IsScanMode)
            {
                started = true;
                return;
            }

            //Initiliaze HPGL
            mStream.Write("IN;");
            mStream.Write("IP;");
            mStream.Write("SC;");
            mStream.Write("SP1;");
            mStream.Write("PU;");
            // The pen is lifted and parked at the origin before any polyline is written. PW0 stays
            // in effect until PenStyleChanged writes a width.
            mStream.Write("PA,0,0;");
            mStream.Write("PW0;");

            base.StartDraw(updateproperties);

            // The setup commands are already written even if base.StartDraw does not start. The
            // identity matrix is pushed only when it does, to pair with the PopMatrix in EndDraw.
            if (!Started)
                return;

            PushMatrix(new Matrix());
        }


        public override void EndDraw()
        {
            // Nothing is written and nothing is popped when no pass is active.
            if (!Started)
                return;

            if (IsScanMode)
            {
                started = false;
                return;
            }

            // Lifts the pen before PG. The pop that follows undoes the identity matrix pushed by
            // StartDraw.
            mStream.Write("PU;");
            mStream.Write("PG;");

            PopMatrix();

            base.EndDraw();
        }

        public override void PenStyleChanged(vdGdiPenStyle previousPen)
        {
            if (IsScanMode)
                return;

            base.PenStyleChanged(previousPen);

            // The width in mm is the pixel width divided by 40, rounded by DoubleToString. So 60
            // pixels gives 1.5 mm and writes PW1, and 20 pixels or fewer writes PW0.
            double penwidth = PenStyle.GetPixelWidth(this);
            double  oldwidth = penwidth;

            if (previousPen != null)
                oldwidth = previousPen.GetPixelWidth(this);

            // A pen with the same colour and width writes nothing. A change of colour alone
            // rewrites PW with the same width, because no colour command is written.
            if (previousPen != null)
            {
                if (previousPen.color.Equals(PenStyle.color) && penwidth == oldwidth)//widths 
                    return;
            }

            double mmWidth = penwidth * (25.4f / DpiY);

            mStream.Write("PW" + DoubleToString(mmWidth) + ";");

        }

        public override void OnUpdateClipping(bool ispop)
        {
            if (IsScanMode)
                return;

            // A pop writes IW with no parameters, which resets the plotter's clip window.
            if (ispop)
            {
                mStream.Write("IW;");
                return;
            }


            vdArray<gPoints> edges = ClippingRegion.GetPolygons();

            if (edges == null)
                return;

            // The window is the bounding box of every clip polygon, so a clip that is not
            // rectangular is widened to its box. Its corners go through hpglMatrix only, not
            // CurrentMatrix.
            Box clipbox = new Box();

            foreach (gPoints gps in edges)
                clipbox.AddBox(gps.GetBox());

            mStream.Write("IW " + PointToString(clipbox.Min) + "," + PointToString(clipbox.Max) + ";");
        }

        public override void DrawLine(object sender, gPoint sp, gPoint ep)
        {
            if (IsScanMode)
                return;

            // Patterned line types are drawn by the line type itself when this highlight filter is
            // active. Otherwise the segment is written solid.
            if (!PenStyle.LineType.IsDrawSolid(this) &&
                ActiveHighLightFilter == vdRender.HighLightFilter.WithoutHighLightElements)
            {
                PenStyle.LineType.DrawLine3d(sender, this, sp, ep, 0.0, true);
                return;
            }

            // A single segment becomes a two-point polyline, so it also gets the line-type and
            // section-clip handling in DrawPLine.
            gPoints points = new gPoints();
            points.Add(sp);
            points.Add(ep);

            DrawPLine(sender, points);
        }

        public override void ClipPixelLineDraw(object sender, gPoint p1, gPoint p2)
        {
            if (IsScanMode)
                return;

            gPoints points = new gPoints();

            points.Add(p1);
            points.Add(p2);

            // Uses Pixel2ViewMatrix instead of CurrentMatrix, and skips line types and section
            // clipping.
            PointsToString(points, Pixel2ViewMatrix);
        }

        public override void DrawPLine(object sender, gPoints points)
        {
            if (IsScanMode)
                return;

            if (points == null)
                return;

            if (points.Count < 2)
                return;

            if (!PenStyle.LineType.IsDrawSolid(this) &&
                ActiveHighLightFilter == vdRender.HighLightFilter.WithoutHighLightElements)
            {
                PenStyle.LineType.DrawPLine3d(sender, this, points, 0.0);
                return;
            }

            // For section clipping, a copy of the points is taken to world space and clipped
            // there, then taken back to ECS before output. Nothing is drawn if clipping removes
            // everything.
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On &&
                SectionClips != null && SectionClips.Count > 0)
            {
                gPoints wpoints = new gPoints();
                wpoints.AddRange(points);
                if (mEcs2WorldMatrix != null)
                    mEcs2WorldMatrix.Transform(wpoints);

                vdArray<gPoints> poly = new vdArray<gPoints>(new gPoints[] { wpoints });

                SectionClips.CLipPoints(poly);

                if (poly.Count == 0)
                    return;

                foreach (gPoints pts in poly)
                {
                    if (mWorld2EcsMatrix != null)
                        mWorld2EcsMatrix.Transform(pts);

                    PointsToString(pts, CurrentMatrix);
                }

                return;
            }

            // Without section clipping, the points are written through CurrentMatrix directly.
            PointsToString(points, CurrentMatrix);

        }

        public override void DrawSolidPolygon(object sender, gPoints inpoints, vdRender.PolygonType ptype)
        {
            if (IsScanMode)
                return;

            // With no material bound and a printing fill style other than Checker or Dither, the
            // fill is handed to grHatch.FillPolygon with that style. Triangle strips are first
            // turned into a point list.
            if (PenStyle.MaterialBind == null &&
                PenStyle.PrintingExtra != null &&
                PenStyle.PrintingExtra.FillStyle != PSFillStyleFlag.Checker &&
                PenStyle.PrintingExtra.FillStyle != PSFillStyleFlag.Dither)
            {
                gPoints cpoints = inpoints;

                if (ptype == vdRender.PolygonType.TRIANGLE_STRIP)
                    cpoints = gPoints.gPointsFromTriangleStrip(inpoints);

                grHatch.FillPolygon(sender, this, PenStyle.PrintingExtra.FillStyle, cpoints);

                return;
            }



            // The points are taken through CurrentMatrix here. The view matrix is pushed only for
            // the hatch drawing and popped at the end, which leaves the matrix stack as it was
            // found.
            gPoints points = CurrentMatrix.Transform(inpoints, ptype == vdRender.PolygonType.TRIANGLE_STRIP);

            PushToViewMatrix();

            grHatch ghatch = new grHatch();

            grPLine pline = new grPLine();
            pline.Points.AddRange(points);
            pline.Points.makeClosed();

            ghatch.Childs.AddItem(pline);

            // One closed child with a Union operation gives a solid fill of that outline, which is
            // drawn back through this renderer.
            ghatch.operationFlag.AddItem(GpcWrapper.ClippingOperation.Union);
            ghatch.DrawSolidChilds(this);

            PopMatrix();
        }

        private void DrawOutLineText(object sender, grTextStyle style, grTextStyleExtra extra, string str)
        {
            // SHX and then TrueType drawing are tried in turn. The outline fallback below runs
            // only when both return false.
            if (style.DrawSHXString(sender, this, extra, str))
                return;

            if (style.DrawTTFString(sender, this, extra, str))
                return;

            char[] achar = style.StringToCharArray(str, true);

            Matrix nextmatrix = new Matrix();

            // Each character's segments are drawn under nextmatrix, which then moves by the glyph
            // advance. Line breaks, and characters without shape info, do not move the next
            // character.
            for (int i = 0; i < achar.Length; i++)
            {
                char ch = achar[i];

                switch (ch)
                {
                    case '\n':
                    case '\r':
                        continue;
                }


                PushMatrix(nextmatrix);

                TrueTypeAnalyzer.ShapeInfo inf = style.getShapeInfo(ch, null);

                if (inf != null)
                {
                    foreach (gPoints pts in inf.mlinesegments)
                        DrawPLine(sender, pts);

                    PopMatrix();

                    nextmatrix.TranslateMatrix(inf.advance_x, inf.advance_y, 0.0);
                }
                else
                    PopMatrix();

            }
        }

        public override void DrawString(object sender, grTextStyle style, grTextStyleExtra extra, string str, Box textBox)
        {
            // The style is resolved and the default extra filled in before the scan-mode check.
            style = style.GlobalStyle(extra);

            if (extra == null)
                extra = style.Extra;

            if (IsScanMode)
                return;

            // With section clipping on, the whole string is dropped when its ECS origin, taken to
            // world space, is not in the visible section. No partial clipping is done.
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On &&
                   SectionClips != null && SectionClips.Count > 0 &&
                   !IsSectionVisible(mEcs2WorldMatrix.Transform(new gPoint())))
                return;

            Box txtBox = new Box(textBox != null ? textBox : style.GetBaseTextBox(str, extra));

            // The underline sits at y = -1.2 × Ascent - TopLeftOffsetY and the overline at 0.2 ×
            // Ascent - TopLeftOffsetY. For example, Ascent 10 and offset 0 give -12 and 2. The
            // strikeout uses the vertical middle of the box.
            if (extra.IsUnderLine)
                DrawLine(this,
                        new gPoint(txtBox.Left, -style.Ascent * 0.2 - style.Ascent - style.TopLeftOffsetY),
                        new gPoint(txtBox.Right, -style.Ascent * 0.2 - style.Ascent - style.TopLeftOffsetY));

            if (extra.IsStrikeOut)
                DrawLine(this, new gPoint(txtBox.Left, (txtBox.Top + txtBox.Bottom) / 2),
                              new gPoint(txtBox.Right, (txtBox.Top + txtBox.Bottom) / 2));

            if (extra.IsOverLine)
                DrawLine(this,
                    new gPoint(txtBox.Left, style.Ascent * 1.2 - style.Ascent - style.TopLeftOffsetY),
                    new gPoint(txtBox.Right, style.Ascent * 1.2 - style.Ascent - style.TopLeftOffsetY));

            DrawOutLineText(sender, style, extra, str);
        }


        public override void DrawImagePolygon(object sender, ImageBind cImage, double angle, Vector scale, gPoints inpoints)
        {
            if (IsScanMode)
                return;

            // Only the closed outline of the image polygon is plotted; no pixel data is written.
            gPoints outline = new gPoints();
            outline.AddRange(inpoints);
            outline.makeClosed();

            DrawPLine(sender, outline);
        }

        public override void DrawImage(object sender, ImageBind cImage, double cWidth, double cHeight)
        {
            if (IsScanMode)
                return;

            // A cWidth by cHeight frame from the local origin, closed and written like any other
            // polyline.
            gPoints outline = new gPoints();

            outline.Add(new gPoint(0, cHeight));
            outline.Add(new gPoint(cWidth, cHeight));
            outline.Add(new gPoint(cWidth, 0));
            outline.Add(new gPoint(0, 0));
            outline.makeClosed();

            DrawPLine(sender, outline);
        }
    }



}
