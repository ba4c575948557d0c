/*
 * Base class for file-output renderers that adapts drawing colors, keeps document metadata and
 * number formatting, clips polygons against section clips, tiles material images and manages the
 * images a drawing uses. Images go through a nested binding table: AddImage registers each image
 * under a key and may save it to disk, then GetImageBind turns it into either JPEG bytes or an
 * indexed palette of at most 256 colors with compressed index bytes. EndDraw and Dispose clear the
 * table; temporary files are deleted, while files saved under an explicit ImagePath are handed
 * back as ExtraSavedFiles. The renderer stays in scan mode until InitializeStream supplies a
 * stream, and EndDraw only clears bindings outside scan mode. MatrixViewChanged rebuilds the
 * eye-to-world matrices that SectionClipPoints and PureDrawImagePattern rely on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vd=VectorDraw.Geometry;
using VectorDraw.Geometry;
using VectorDraw.Serialize;
using VectorDraw.Render;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using VectorDraw.Generics;
using System.Collections;

namespace RenderFormats
{
    /// <summary>
    /// Renderer base whose image table, page counters and clip matrices live for the length of one
    /// draw and are reset by EndDraw or MatrixViewChanged.
    /// </summary>
    public abstract class RenderFormat: vdRender 
	{
        /// <summary>
        /// Maps each image key (a string name or an ImageBind) to an "Im"-prefixed id, and tracks
        /// any files written for those images so ClearBinds can delete or report them.
        /// </summary>
        internal class TempImageBinding : IEnumerable
        {
            /// <summary>
            /// Image payload handed to writers: bytes holds either JPEG data or compressed palette
            /// indices, and colordata holds the palette or null.
            /// </summary>
            internal struct ImageData
            {
                public int width;
                public int height;
                public int bitsPerComponent;
                public bool Iscompressed;
                /// <summary>
                /// JPEG-encoded data when Iscompressed is true; otherwise one index byte per pixel,
                /// passed through zipUtil.PDFCompressStream.
                /// </summary>
                public byte[] bytes;
                /// <summary>
                /// RGB triples, three bytes per palette entry, set only on the indexed path.
                /// </summary>
                public byte[] colordata;
                /// <summary>
                /// Color painted behind the image when it was re-rendered for transparency;
                /// Color.Empty when there is none.
                /// </summary>
                public Color transparency;

                public static ImageData Create()
                {
                    return new ImageData()
                    {
                        width = 0,
                        height = 0,
                        bitsPerComponent = 0,
                        Iscompressed = false,
                        bytes = null,
                        colordata = null,
                        transparency = Color.Empty,
                    };
                
                }
                /// <summary>
                /// All-zero, null-byte value that GetImageBind returns when no bitmap can be
                /// produced; being a struct, each return hands out a copy.
                /// </summary>
                public static ImageData Empty = Create();
            }



            /// <summary>
            /// Paths of files written by AddImage, which ClearBinds either deletes or returns.
            /// </summary>
            vdArray<string> mTempFiles = new vdArray<string>();
            /// <summary>
            /// Key to image id; AddImage ignores a key that is already present, so each key is
            /// saved at most once per draw.
            /// </summary>
            Dictionary<object, string> mImages = new Dictionary<object, string>();
            /// <summary>
            /// An empty path means images are temporary and live in the system temp folder.
            /// </summary>
            private string mImagePath = "";

            private RenderFormat mowner;

            public String ImagePath { get { return mImagePath; } set { mImagePath = value; } }


            /// <summary>
            /// Set by the RenderFormat constructor; GetTempPrintImageFile reads
            /// Owner.ImageExtension, so file names cannot be built while this is null.
            /// </summary>
            internal RenderFormat Owner
            {
                get { return mowner; }
                set
                {
                    mowner = value;
                }
            }

            /// <summary>
            /// Empties the key table and file list; returns the saved file paths only when
            /// ImagePath was set, otherwise deletes the files and returns an empty array.
            /// </summary>
            internal String[] ClearBinds()
            {
                mImages.Clear();

                String[] rvalue = new String[0];

                if (IsTemporaryImages)
                {
                    foreach (String file in mTempFiles)
                    {
                        if (File.Exists(file)) File.Delete(file);
                    }
                }
                else
                {
                    rvalue = new String[mTempFiles.Count];
                    for (int i = 0; i < mTempFiles.Count; i++)
                    {
                        rvalue[i] = mTempFiles[i];
                    }
                }
                // The list is emptied in both branches, so a second call returns an empty array
                // and deletes nothing.
                mTempFiles.RemoveAll();
                return rvalue;
            }
            private bool IsTemporaryImages { get { return ImagePath == ""; } }
            /// <summary>
            /// Falls back to the system temp folder when no ImagePath is given.
            /// </summary>
            private String SaveImagePath { get { return ImagePath != "" ? ImagePath : Path.GetTempPath(); } }
            /// <summary>
            /// With ImagePath "out", key "Im5" and Png format, the result is "out", the directory
            /// separator, then "Im5.png".
            /// </summary>
            private String GetTempPrintImageFile(String filekey)
            {
                return String.Format("{0}{1}{2}{3}", SaveImagePath, new String(Path.DirectorySeparatorChar, 1), filekey,Owner.ImageExtension);
                    
            }

            /// <summary>
            /// An explicit bind transparency wins; otherwise only a 32bpp ARGB bitmap is scanned,
            /// and the RGB of its first fully transparent pixel becomes the transparency key.
            /// </summary>
            private Color imageBindTransparency(ImageBind bind)
            {
                if (bind.Transparency != Color.Empty) return bind.Transparency;
                Bitmap bmp = bind.Image as Bitmap;
                if (bmp == null) return Color.Empty;
                if (bmp.PixelFormat != PixelFormat.Format32bppArgb) return Color.Empty;
                
                Color rcolor = Color.Empty;
                unsafe
                {
                    try
                    {
                        System.Drawing.Imaging.BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                        ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                        byte* bmpptr = (byte*)bmpdata.Scan0;
                        // Pixels are stored as B, G, R, A, so offset 3 is alpha and offsets 2, 1,
                        // 0 give red, green and blue; a bitmap with no alpha-0 pixel yields
                        // Color.Empty.
                        for (int bits = 0; bits < bmpdata.Stride * bmpdata.Height; bits += 4)
                        {
                            byte val = bmpptr[bits + 3];
                            if (val == 0)
                            {
                                rcolor = Color.FromArgb(bmpptr[bits + 2], bmpptr[bits + 1], bmpptr[bits]);
                                break;
                            }
                        }
                        bmp.UnlockBits(bmpdata);
                    }
                    catch
                    {
                    }
                    // Any exception during locking or scanning is swallowed and the color found so
                    // far, usually Color.Empty, is returned.
                    return rcolor;
                }
            }

            /// <summary>
            /// Produces writer-ready data for a key: a string key reloads the file AddImage saved,
            /// while an ImageBind is used directly or re-rendered into a 24bpp bitmap. The bitmap
            /// is then encoded as JPEG or as an indexed palette.
            /// </summary>
            public ImageData GetImageBind(object key, vdRender render)
            {
                //the highest quality of an image is 100
                int quality_compression=100;
                ImageData rvalue = ImageData.Create();
                Bitmap bmp = null;
                bool isneedtobedisposed=false;



                if (key is string)
                {
                    // Same "Im" prefix and naming as AddImage, so only names registered with a
                    // cImage have a file here; a missing file yields Empty.
                    string filename = GetTempPrintImageFile("Im"+key.ToString());
                    if (!File.Exists(filename)) return ImageData.Empty;
                    bmp = new Bitmap(filename);
                    isneedtobedisposed = true;
                }
                else if (key is ImageBind)
                {
                    ImageBind bind = key as ImageBind;
                    if (bind != null && bind.IsValid())
                    {
                        // The renderer's memory limit is swapped for a fixed one while sizing the
                        // bitmap and restored after the ImageBind branch.
                        int maxRdrMemory = render.GlobalProperties.MaxBmpMemorySize;
                        //considering 32bitprocess
                        render.GlobalProperties.MaxBmpMemorySize = IntPtr.Size == 4 ? 0x03FFFFFF/*64MB*/ : 0x0F000000/*240MB*/;
                        double rzoom = 1;
                        // The divisor rises by one until a 24bpp copy fits. A 10000x10000 image in
                        // a 32-bit process needs 300,000,000 bytes at 1 and 75,000,000 at 2, both
                        // above 67,108,863; at 3 it needs about 33,333,333, so rzoom ends at 3.
                        while ((((bind.Width / rzoom) * (bind.Height / rzoom)) * 3d) > render.GlobalProperties.MaxBmpMemorySize)
                            rzoom++;
                        Color transparency = imageBindTransparency(bind);
                        // Only these formats can be read back directly as 24bpp pixel data without
                        // redrawing.
                        bool IsValidMask = bind.Image.PixelFormat == PixelFormat.Format24bppRgb ||
                                           bind.Image.PixelFormat == PixelFormat.Format32bppArgb ||
                                           bind.Image.PixelFormat == PixelFormat.Format32bppPArgb ||
                                           bind.Image.PixelFormat == PixelFormat.Format32bppRgb;

                        // Re-render when the image must shrink, needs a transparency background,
                        // is not a Bitmap, or has another pixel format.
                        if (rzoom > 1 || transparency != Color.Empty || !(bind.Image is Bitmap) || !IsValidMask)
                        {
                            if (bind.IsEMF && bind.Height < 250)
                            {
                                // Small metafiles are enlarged instead: height 100 gives rzoom 1 *
                                // 100/500 = 0.2, so the bitmap is 5 times larger and 500 pixels
                                // high.
                                rzoom *= ((bind.Height) / 500d);
                            }
                            // This bitmap is created here, so it must be disposed at the end.
                            bmp = new Bitmap((int)(bind.Width / rzoom), (int)(bind.Height / rzoom), PixelFormat.Format24bppRgb);
                            isneedtobedisposed = true;
                            using (System.Drawing.Graphics gr = Graphics.FromImage(bmp))
                            {
                                gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
                                // Nearest-neighbour scaling keeps exact pixel colors, so a
                                // transparency key color is not blended into neighbours.
                                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                                gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                                gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                                gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                                if (transparency != Color.Empty)
                                {
                                    rvalue.transparency = transparency;
                                    // Areas the image leaves transparent end up filled with the
                                    // key color, which rvalue.transparency records for the writer.
                                    gr.Clear(transparency);
                                }
                                try
                                {
                                    // Unscaled images draw at their natural size; otherwise the
                                    // full source rectangle is stretched into the smaller bitmap.
                                    if (rzoom == 1) bind.DrawImage(gr, 0, 0);
                                    else bind.DrawImage(gr, new Rectangle(0, 0, bmp.Width, bmp.Height), new Rectangle(0, 0, bind.Width, bind.Height), 255);
                                }
                                catch
                                {
                                    // A drawing failure releases the bitmap so Empty is returned.
                                    gr.Dispose();
                                    bmp.Dispose();
                                    bmp = null;
                                }
                            }
                        }
                        else
                        {
                            // The bind's own bitmap is borrowed, so it must not be disposed here.
                            bmp = bind.Image as Bitmap;
                            isneedtobedisposed = false;
                        }
                        render.GlobalProperties.MaxBmpMemorySize = maxRdrMemory;
                    }
                }

                // Reached for an invalid bind, a failed draw, or an unsupported key type.
                if (bmp == null) return ImageData.Empty;
                // Distinct colors mapped to palette indices in order of first appearance.
                Dictionary<Color, byte> pdfcolors= new Dictionary<Color, byte>();
                // With a transparency color no colors are collected, so the count stays 0 and the
                // JPEG path is taken.
                if (rvalue.transparency == Color.Empty)
                {
                    BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                 ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    unsafe
                    {
                        byte* bmpptr = (byte*)bmpdata.Scan0.ToPointer();
                        for (int i = 0; i < bmpdata.Height; i++)
                        {
                            for (int j = 0; j < bmpdata.Width; j++)
                            {
                                // Each row starts at i * Stride and each 24bpp pixel takes 3 bytes
                                // in B, G, R order.
                                int pos = (i * bmpdata.Stride + (j * 3));
                                Color cpixel = Color.FromArgb(bmpptr[pos + 2], bmpptr[pos + 1], bmpptr[pos]);
                                if (!pdfcolors.ContainsKey(cpixel))
                                {
                                    // The index equals the count before insertion, so the first
                                    // 256 colors get 0 to 255; a 257th color stops both loops.
                                    pdfcolors.Add(cpixel, (byte)pdfcolors.Count);
                                    if (pdfcolors.Count > 256)break;
                                }
                            }
                            if (pdfcolors.Count > 256)break;
                        }
                    }
                    bmp.UnlockBits(bmpdata);
                }
                // More than 256 colors or none collected: encode as JPEG. Otherwise the complete
                // color set fits a one-byte palette.
                if (pdfcolors.Count > 256 || pdfcolors.Count == 0)
                {
                    rvalue.width = bmp.Width;
                    rvalue.height = bmp.Height;
                    rvalue.bitsPerComponent = 8;
                    rvalue.Iscompressed = true;
                    rvalue.colordata = null;
                    MemoryStream outstream = new MemoryStream();
                    ImageCodecInfo ici = ImageBind.GetEncoderInfo("image/jpeg");
                    System.Drawing.Imaging.Encoder encd = System.Drawing.Imaging.Encoder.Quality;
                    EncoderParameters ep = new EncoderParameters(1);
                    //some different transparency for 32 bit image may conver to a 24 bit image, so the transparency information may lost on compression mode
                    //so, we had better not use a small compression level
                    if (rvalue.transparency != Color.Empty) quality_compression = 100;//Critical compression
                    // Quality 100 is kept whether or not a transparency color is set.
                    EncoderParameter eprm = new EncoderParameter(encd, quality_compression);
                    ep.Param[0] = eprm;
                    bmp.Save(outstream, ici, ep);
                    rvalue.bytes = outstream.ToArray();
                    outstream.Dispose();
                }
                else
                {
                    // Index rows carry no padding, so each row is exactly width bytes.
                    int stride = bmp.Width;
                    rvalue.width = stride;
                    rvalue.height = bmp.Height;
                    rvalue.bitsPerComponent = 8;
                    rvalue.Iscompressed = false;
                    rvalue.colordata = new byte[pdfcolors.Count * 3];
                    int j = 0;
                    // Three bytes per color are written in dictionary enumeration order; the
                    // indices stored at insertion are what the pixel bytes refer to.
                    foreach (KeyValuePair<Color, byte> cpair in pdfcolors)
                    {
                        rvalue.colordata[j] = cpair.Key.R; j++;
                        rvalue.colordata[j] = cpair.Key.G; j++;
                        rvalue.colordata[j] = cpair.Key.B; j++;
                    }
                    BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                 ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                    rvalue.bytes = new byte[stride * rvalue.height];
                    unsafe
                    {
                        byte* bmpptr = (byte*)bmpdata.Scan0.ToPointer();
                        int z = 0;
                        for (int i = 0; i < bmpdata.Height; i++)
                        {
                            // Every row starts at i * width in the index buffer, independent of
                            // the bitmap's padded Stride.
                            z = i * stride;
                            for (int j1 = 0; j1 < bmpdata.Width; j1++)
                            {
                                int pos = (i * bmpdata.Stride + (j1 * 3));
                                Color cpixel = Color.FromArgb(bmpptr[pos + 2], bmpptr[pos + 1], bmpptr[pos]);
                                if (pdfcolors.ContainsKey(cpixel))
                                {
                                    rvalue.bytes[z] = pdfcolors[cpixel];
                                }
                                else
                                {
                                    rvalue.bytes[z] = 0;
                                }
                                z++;
                            }
                        }
                    }
                    bmp.UnlockBits(bmpdata);
                    MemoryStream mStream = new MemoryStream(rvalue.bytes);
                    // The raw index buffer is replaced by its compressed form.
                    rvalue.bytes = zipUtil.PDFCompressStream(mStream);
                }

                // Only bitmaps created or loaded here are disposed.
                if (isneedtobedisposed) bmp.Dispose();
                return rvalue;
            }

            /// <summary>
            /// A string sender becomes the key itself, so images named alike share one entry; any
            /// other sender keys on the ImageBind.
            /// </summary>
            object GetBind(object sender, ImageBind cImage)
            {
                object bind = null;
                if (sender is string)
                {
                    bind = sender;
                }
                else
                {
                    bind = cImage;
                }
                return bind;
            }

            /// <summary>
            /// Returns the id AddImage gave the key, or null when the key was never added.
            /// </summary>
            public string getImageName(object sender, ImageBind cImage)
            {
                object key = GetBind(sender, cImage);
                if (!mImages.ContainsKey(key)) return null;
                return mImages[key];
            }
            /// <summary>
            /// Registers a key under "Im" plus the bind Id or the name, saving a file when needed
            /// so later lookups can find it.
            /// </summary>
            public void AddImage(object sender, ImageBind cImage)
            {
                object key = GetBind(sender, cImage);
                if (mImages.ContainsKey(key)) return;
                System.String ImageId = "Im";
                if (key is ImageBind)
                {
                    ImageId += ((ImageBind)key).Id.ToString();
                    // Bind images go to disk only when ImagePath is set; temporary mode keeps them
                    // in memory.
                    if (!IsTemporaryImages)
                    {
                        String filename = GetTempPrintImageFile(ImageId);
                        ((ImageBind)key).Save(filename);
                        mTempFiles.AddItem(filename);
                    }
                }
                else if (key is string)
                {
                    ImageId += key.ToString();
                    if (cImage != null)
                    {
                        String filename = GetTempPrintImageFile(ImageId);
                        // In temporary mode a stale file of the same name is removed before
                        // saving.
                        if (IsTemporaryImages)
                            File.Delete(filename);
                        cImage.Save(filename);
                        mTempFiles.AddItem(filename);
                        cImage.SelectImage(null);
                    }
                }
                // Registered even when no file was written, so getImageName still returns the id.
                mImages.Add(key, ImageId);
            }

            /// <summary>
            /// Yields the key-to-id pairs of the table.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return mImages.GetEnumerator();
            }
        }

		private IgrLayers         mDocumentLayers;

		/// <summary>
		/// JPEG unless a subclass or caller changes it; drives ImageExtension.
		/// </summary>
		private System.Drawing.Imaging.ImageFormat m_imageFormat=System.Drawing.Imaging.ImageFormat.Jpeg;

        /// <summary>
        /// Filled by EndDraw with the files saved under ImagePath.
        /// </summary>
        private string[] mExtraSavedFiles;
		/// <summary>
		/// Null until InitializeStream; its absence is what makes IsScanMode true.
		/// </summary>
		private Stream            mInitializeStream;
        /// <summary>
        /// Both matrices are set only while section clipping is active and are null otherwise.
        /// </summary>
        internal Matrix mEcs2WorldMatrix;
        internal Matrix mWorld2EcsMatrix;
		public    IgrLayers DocumentLayers
		{
			get	{ return mDocumentLayers; }
			set	{ mDocumentLayers = value; }
		}
        internal TempImageBinding ImageBinds = new TempImageBinding();

        public RenderFormat()
        {
            // Links the table back so it can read ImageExtension when naming files.
            ImageBinds.Owner = this;
        }

        /// <summary>
        /// Turns a drawing color into its final output color per the color display mode, fading and
        /// alpha.
        /// </summary>
        public override System.Drawing.Color GetFinalColor(System.Drawing.Color color, byte AlphaBlending)
        {
            System.Drawing.Color bk = BkColor;
            byte alpha = AlphaBlending;
            // With transparency ignored every color comes out fully opaque.
            if (GlobalProperties.IgnoreTransparency) alpha = 255;

            // A palette background overrides BkColor.
            if (Palette != null)
                bk = Palette.Background;

            switch (ColorPalette)
            {
                case vdRender.ColorDisplay.BlackWhite:
                    Color newcolor1 = Color.White;
                    Color newcolor = Color.Black;
                    if (vdRender.IsColorEmpty(bk) && Palette != null)
                        bk = Palette.Background;
                    // On a white background the distance to white is 0, so newcolor1 stays white
                    // and newcolor black: colors matching the background draw white and all others
                    // black.
                    if (vdRender.ColorDistance(bk, Color.White) > vdRender.ColorDistance(bk, Color.Black))
                    {
                        newcolor1 = Color.Black;
                        newcolor = Color.White;
                    }
                    Color newcolor2 = Color.White;
                    // Only RGB is compared, so a color differing from the background in alpha
                    // alone still counts as background.
                    if (color.R != bk.R || color.G != bk.G || color.B != bk.B)
                    {
                        newcolor2 = newcolor;
                    }
                    else
                    {
                        newcolor2 = newcolor1;
                    }
                    if (alpha != 255)
                    {
                        newcolor2 = vdGdiPenStyle.FromArgb(alpha, newcolor2);
                    }
                    return newcolor2;
                case vdRender.ColorDisplay.GrayScale:
                    // Alpha is applied before graying so a translucent color stays translucent.
                    return vdGdiPenStyle.GetGrayColor(alpha == 255 ? color : vdGdiPenStyle.FromArgb(alpha, color));
                default:
                    Color foreground = color;
                    if (this.FadeEffect > 0)
                    {
                        // FadeEffect is a percentage blend toward the background; at 50 a red of 0
                        // on a background red of 255 becomes 0 + 255 * 0.5 = 127.5, truncated to
                        // 127.
                        double f = this.FadeEffect / 100.0;
                        foreground = vdGdiPenStyle.FromArgb((byte)(foreground.R + (bk.R - foreground.R) * f),
                            (byte)(foreground.G + (bk.G - foreground.G) * f), (byte)(foreground.B + (bk.B - foreground.B) * f));
                    }
                    if (alpha != 255)
                    {
                        foreground = vdGdiPenStyle.FromArgb(alpha, foreground);
                    }
                    return foreground;
            }
        }

        /// <summary>
        ///   Gets or sets the image format property.
        /// </summary>
        /// <returns>
        ///   The image format property to be returned.
        /// </returns>
        public virtual System.Drawing.Imaging.ImageFormat imageFormat
        {
            get { return this.m_imageFormat; }
            set { this.m_imageFormat = value; }
        }
        /// <summary>
        /// File extension used for image files, chosen from imageFormat; formats not listed fall
        /// back to ".bmp".
        /// </summary>
        protected string ImageExtension
        {
            get
            {
                if (imageFormat == ImageFormat.Png) return ".png";
                if (imageFormat == ImageFormat.Bmp) return ".bmp";
                if (imageFormat == ImageFormat.Jpeg) return ".jpg";
                if (imageFormat == ImageFormat.Gif) return ".png";
                if (imageFormat == ImageFormat.Tiff) return ".tif";
                return ".bmp";
            }
        }

        public override void StartDraw(bool updateproperties)
        {
            base.StartDraw(updateproperties);
        }

        public string[] ExtraSavedFiles
        {
            get { return mExtraSavedFiles; }
        }
        /// <summary>
        /// Does nothing unless drawing started; in scan mode image bindings are kept, otherwise
        /// they are cleared and any saved file paths collected.
        /// </summary>
        public override void EndDraw()
        {
            if (!Started) return;
            base.EndDraw();
            if (!IsScanMode)
            {
                mExtraSavedFiles = ImageBinds.ClearBinds();
            }
        }
        /// <summary>
        /// Clears bindings after the base disposal so temporary image files are deleted; the
        /// returned paths are discarded.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ImageBinds.ClearBinds();
        }
        /// <summary>
        /// Always reports font display mode.
        /// </summary>
        public override DisplayMode Display
        {
            get
            {
                return DisplayMode.Fonts;
            }
        }
		private int mDoublePrecision=6;
	    private string mDoublePrecisionFormat = "0.000000";
        protected virtual string DoublePrecisionFormat
        {
            get
            {
                return mDoublePrecisionFormat;
            }
        }
        protected const String DoublePrecisionFormat8 = "0.00000000";
        protected const string DoublePrecisionFormat2 = "0.00";
        protected const string DoublePrecisionFormat4 = "0.0000";
        /// <summary>
        /// Values are clamped to 2..17: 1 becomes 2 and 20 becomes 17.
        /// </summary>
        public  int DoublePrecision
		{
			get { return mDoublePrecision; }
			set
            {
                mDoublePrecision = Math.Max(value, 2);
                mDoublePrecision = Math.Min(17, mDoublePrecision);
                mDoublePrecision = Math.Max(0, mDoublePrecision);
                // Numbers are written in C# format ("R"oundtrip) so as not to lose precision. 
                //This means they could be written as 1.0000000001 etc. and parsed back as the exact same value in double format. 
                //However, other information systems (such as databases and word processors) do not recognize this formatting. 
                if (mDoublePrecision > 15)
                {
                    this.mDoublePrecisionFormat = "R";
                }
                else
                {
                    // For 4 this yields "0.0000"; the default of 6 matches the initial "0.000000".
                    this.mDoublePrecisionFormat = string.Format("0.{0}", new string('0', mDoublePrecision));
                }
            }
		}

		private bool mDrawOutlineText = false;
		public  bool DrawOutlineText
		{
			get { return mDrawOutlineText; }
			set { mDrawOutlineText = value; }
		}

        /// <summary>
        /// Reading trims the stored value and writes back the default when it is empty, so later
        /// reads see the normalized text.
        /// </summary>
        public string Title
        {
            get
            {
                mTitle = mTitle.Trim();
                if (mTitle == "")
                    mTitle = "VectorDraw Document";
                return mTitle;
            }
            set
            {
                mTitle = value;
            }
        }
        public string Subject
        {
            get
            {
                mSubject = mSubject.Trim();
                if (mSubject == "")
                    mSubject = "VectorDraw Drawing Document";
                return mSubject;
            }
            set
            {
                mSubject = value;
            }
        }
        public string Author
        {
            get
            {
                mAuthor = mAuthor.Trim();
                if (mAuthor == "")
                    mAuthor = "VectorDraw FrameWorks";
                return mAuthor;
            }
            set
            {

                mAuthor = value;
            }
        }
        public string Keywords
        {
            get
            {
                mKeywords = mKeywords.Trim();
                if (mKeywords == "")
                    mKeywords = "VectorDraw Developer Framework";
                // Stored keywords are cut to their first 255 characters on read.
                if (mKeywords.Length > 255)
                    mKeywords = mKeywords.Substring(0, 255);
                return mKeywords;
            }
            set
            {
                mKeywords = value;
            }
        }

        /// <summary>
        /// Fixed producer string; there is no setter.
        /// </summary>
        public string Producer
        {
            get
            {
                return "VectorDraw Developer Framework 12.1.2.0 -- www.cadtoolkit.example";
            }
        }

        private string mTitle = "VectorDraw Document";
        private string mSubject = "";
        private string mAuthor = "";
        private string mKeywords = "";

		private int mResolution=96;       
		/// <summary>
		/// Dots per inch, 96 by default.
		/// </summary>
		public virtual int Resolution//DPI
		{
			get { return mResolution; }
			set { mResolution = value; }
		}
		/// <summary>
		/// Always white; subclasses may override.
		/// </summary>
		public virtual Color BackGroundColor
		{
			get { return Color.White; }
		}

        /// <summary>
        /// Copies the whole memory stream to a new file from its start; any failure closes the
        /// file and returns false. The counter advances by the buffer size, so the loop ends on
        /// the zero-read check or length.
        /// </summary>
        public virtual bool StreamToFile(System.IO.MemoryStream stream, string filename)
        {
            FileStream fs = null;
            try
            {
                // FileMode.Create truncates an existing file; FileShare.Read lets others read it
                // while it is written.
                fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
                // Rewinding first means the copy starts at byte 0 whatever the stream's current
                // position.
                stream.Seek(0, SeekOrigin.Begin);
                byte[] bytes = new byte[4096];
                int readbytes = 0;
                while (readbytes < stream.Length)
                {
                    int read = stream.Read(bytes, 0, bytes.Length); if (read == 0) break;
                    fs.Write(bytes, 0, read);
                    readbytes += bytes.Length;
                }
                fs.Close();
                return true;
            }
            catch
            {
                if (fs != null) fs.Close();
                return false;
            }
        }

        /// <summary>
        /// True until InitializeStream is called with a non-null stream; passing null returns to
        /// scan mode.
        /// </summary>
        public virtual bool IsScanMode
        {
            get
            {
                return mInitializeStream == null;
            }
        }

        /// <summary>
        /// Always the current directory followed by a separator; the setter ignores its value.
        /// </summary>
        public virtual string PathFileName
        {
            get { return "." + new string(Path.DirectorySeparatorChar, 1); }
            set { }
        }
        public virtual void InitializeStream(Stream stream)
        {
            mInitializeStream = stream;
        }

        /// <summary>
        /// Empty hook for subclasses to override.
        /// </summary>
        public virtual void IntializePaper(gPoint upperleft, double width, double height)
        {
        }

        private int mNumPages = 1;
        public int NumPages
        {
            get { return mNumPages; }
            set { mNumPages = value; }
        }
        /// <summary>
        /// Starts at -1 and is only read publicly; subclasses set it.
        /// </summary>
        protected int mCurrentPage = -1;
        public int CurrentPage
        {
            get { return mCurrentPage; }
        }
        public virtual void StartPage()
        {
        }
        public virtual void EndPage()
        {
        }

        public override VdConstPerspectiveMod PerspectiveMod
        {
            get { return VdConstPerspectiveMod.no_perspective; }
        }
        /// <summary>
        /// Drops both matrices, then rebuilds them only when wire 2D section clipping is on and at
        /// least one clip exists; the second is the inverse of the first.
        /// </summary>
        public override void MatrixViewChanged()
        {
            mEcs2WorldMatrix = null;
            mWorld2EcsMatrix = null;
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On && this.SectionClips != null && this.SectionClips.Count > 0)
            {
                mEcs2WorldMatrix = this.CurrentMatrix * this.StartedViewToWorldMatrix;
                mWorld2EcsMatrix = mEcs2WorldMatrix.GetInvertion();
            }
            base.MatrixViewChanged();
        }


        public override void ApplySectionClips(VectorDraw.Geometry.ISectionClips sections)
        {
            // Recomputing the view matrices afterwards makes the clip matrices follow the new
            // section set.
            base.ApplySectionClips(sections);
            this.MatrixViewChanged();
        }
        /// <summary>
        /// Clips the polygon in world coordinates and converts it back. Returns false when fewer
        /// than 3 points remain, meaning nothing should be drawn; a triangle strip becomes one
        /// arbitrary polygon, its outline.
        /// </summary>
        internal bool SectionClipPoints(ref gPoints inpoints, ref vdRender.PolygonType ptype, bool isSolidFil)
        {
            if (GlobalProperties.Wire2dSectionClip == vdRenderGlobalProperties.Wire2dSectionClipFlag.On && this.SectionClips != null && this.SectionClips.Count > 0)
            {
                // Clipping is done on this result; inpoints is replaced only when at least 3
                // points survive.
                gPoints pts = Matrix.Identity.Transform(inpoints, ptype == PolygonType.TRIANGLE_STRIP);
                ptype = PolygonType.Arbitrary;
                
                if (mEcs2WorldMatrix != null) mEcs2WorldMatrix.Transform(pts);
                // Solid fills are closed so the clipper treats them as a region.
                if (isSolidFil) pts.makeClosed();
                this.SectionClips.CLipPoints(pts);
                if (pts.Count < 3) return false;

                if (mWorld2EcsMatrix != null) mWorld2EcsMatrix.Transform(pts);
                inpoints = pts;
            }
            return true;
        }
        /// <summary>
        /// True only while PureDrawImagePattern's tile loop calls DrawImage, letting code that
        /// reads it tell tile drawing apart.
        /// </summary>
        internal bool DrawImageFrom_PureDrawImagePattern = false;

        /// <summary>
        /// Fills a polygon by tiling the pen's material image in unit steps of material space,
        /// clipped to the polygon. Returns false when no valid material exists, and true when
        /// drawing was handled, including when the polygon is clipped away.
        /// </summary>
        internal bool PureDrawImagePattern(object sender, gPoints inpoints, vdRender.PolygonType ptype)
        {
            if (this.PenStyle.MaterialBind == null) return false;
            if (!this.PenStyle.MaterialBind.IsValid()) return false;
            if (!SectionClipPoints(ref inpoints, ref ptype, /*IsSolidFill*/true)) return true;
            // Material space is where one image tile spans 1 by 1; its inverse is pushed before
            // drawing so tiles map back to drawing space.
            Matrix matrix = new Matrix(this.PenStyle.MaterialMatrix);
            double incx = 1, incy = 1;
            gPoints pts = matrix.Transform(inpoints, ptype == PolygonType.TRIANGLE_STRIP);
            Vd.Box bound = pts.GetBox();
            gPoint p = new gPoint(bound.Min); //init point for filling;
            // Snaps the start down to a whole number: -2.3 % 1 is -0.3, so -2.3 - (0.7) = -3.
            if (p.x < 0)
                p.x -= p.x % incx + incx;
            else if (p.x > 1)
                p.x -= p.x % incx;
            if (p.y < 0)
                p.y -= p.y % incy + incy;
            else if (p.y > 1)
                p.y -= p.y % incy;
            // The start never exceeds 0, so a box starting at 3.7 still begins tiling from 0.
            p.x = Math.Min(0, p.x);
            p.y = Math.Min(0, p.y);

            PushMatrix(matrix.GetInvertion());

            // Clip to the polygon so tiles cut at its outline; it must be popped after the loop,
            // before the matrix.
            PushClipPerigram(this.CurrentMatrix, pts, GpcWrapper.ClippingOperation.INTERSECTION);
            Matrix MatrTemp = new Matrix();

            // A box from (-0.5, 0.2) to (2.3, 1.4) starts at (-1, 0) and draws columns -1 to 2 and
            // rows 0 to 1, eight tiles.
            for (double j = p.x; j < bound.Max.x; j += incx)
                for (double i = p.y; i < bound.Max.y; i += incy)
                {
                    MatrTemp.IdentityMatrix();
                    MatrTemp.TranslateMatrix(new gPoint(j, i));
                    this.PushMatrix(MatrTemp);
                    // The flag is reset right after each call.
                    DrawImageFrom_PureDrawImagePattern = true;
                    DrawImage(sender, this.PenStyle.MaterialBind, incx, incy);
                    DrawImageFrom_PureDrawImagePattern = false;
                    this.PopMatrix();
                }
            PopClipPerigram();
            PopMatrix();
            return true;
        }

        /// <summary>
        /// A null list pushes nothing and returns false, so PopClipPolygon should only follow a
        /// true result.
        /// </summary>
        public override bool PushClipPolygon(gPoints pts)
        {
            if (pts == null) return false;
            PushClipPerigram(this.CurrentMatrix, pts, GpcWrapper.ClippingOperation.INTERSECTION);
            return true;
        }
        public override void PopClipPolygon()
        {
            PopClipPerigram();
        }
    }
}
