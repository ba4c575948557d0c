using System;
using System.IO;
using System.Xml.Linq;
using RenderFormats.Example;
using VectorDraw.Render;

namespace RenderFormats.Tests
{
    /// <summary>Runs an export as the example's host does and reads back what it wrote.</summary>
    static class Exported
    {
        public static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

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
            return XDocument.Load(file);
        }

        public static string HpglOf(Action<vdRender> draw = null)
        {
            string file = Path.Combine(NewFolder(), "drawing.hpg");
            SampleDrawing.Export(new HPGLRender { PathFileName = file }, file, draw ?? new SampleDrawing().Draw);
            return File.ReadAllText(file);
        }
    }
}
