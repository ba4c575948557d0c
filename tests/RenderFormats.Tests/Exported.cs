using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RenderFormats.Example;
using VectorDraw.DrawElements;
using VectorDraw.Geometry;
using VectorDraw.Render;

// The text of System.Drawing under Mono (libgdiplus) is not safe across threads: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenderFormats.Tests
{
    /// <summary>Runs an export as the example's host does and reads back what it wrote.</summary>
    static class Exported
    {
        public static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

        public static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static XDocument SvgOf(SvgRender render, Action<vdRender> draw = null)
        {
            string file = Path.Combine(NewFolder(), "drawing.svg");
            SampleDrawing.Export(render, file, draw ?? new SampleDrawing().Draw);
            return XDocument.Load(file, LoadOptions.PreserveWhitespace);
        }

        /// <summary>The figure groups of an exported SVG.</summary>
        public static XElement[] FiguresOf(XDocument svg)
        {
            return svg.Root.Element(Svg + "g").Elements(Svg + "g").ToArray();
        }

        /// <summary>The group of the one figure that draw draws with pen.</summary>
        public static XElement FigureOf(SvgRender render, vdGdiPenStyle pen, Action<vdRender> draw)
        {
            return FiguresOf(SvgOf(render, r => SampleDrawing.DrawFigure(r, new Figure(), pen, () => draw(r))))[0];
        }

        public static gPoints Rectangle(double left, double bottom, double right, double top)
        {
            return new gPoints { new gPoint(left, bottom), new gPoint(right, bottom), new gPoint(right, top), new gPoint(left, top) };
        }

        public static string HpglOf(Action<vdRender> draw = null, HPGLRender render = null)
        {
            string file = Path.Combine(NewFolder(), "drawing.hpg");
            render = render ?? new HPGLRender();
            render.PathFileName = file;
            SampleDrawing.Export(render, file, draw ?? new SampleDrawing().Draw);
            return File.ReadAllText(file);
        }
    }
}
