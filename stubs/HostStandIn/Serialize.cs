// Stand-in for the host framework's serialisation helpers (not the framework itself).
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace VectorDraw.Serialize
{
    public static class Serializer
    {
        public static string DoubleToString(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }

    public static class vdResourceManager
    {
        /// <summary>
        /// The manifest resource path + "." + name of type's assembly as text, null when absent.
        /// The last two arguments are not used by this stand-in.
        /// </summary>
        public static string GetResourceText(Type type, string name, string path, string culture, bool reserved)
        {
            using (Stream stream = type.Assembly.GetManifestResourceStream(path + "." + name))
            {
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    public static class zipUtil
    {
        /// <summary>The stream's bytes as a zlib stream (header, deflate data, Adler-32).</summary>
        public static byte[] PDFCompressStream(Stream stream)
        {
            byte[] data = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(data, 0, data.Length);
            MemoryStream output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            for (int shift = 24; shift >= 0; shift -= 8) output.WriteByte((byte)(adler >> shift));
            return output.ToArray();
        }
    }

    public class EnumTypeConverter : EnumConverter
    {
        public EnumTypeConverter(Type type) : base(type) { }
    }

    public class FlagEnumUIEditor : UITypeEditor
    {
    }
}
