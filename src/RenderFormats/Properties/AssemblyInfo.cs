using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("RenderFormats")]
[assembly: AssemblyVersion(vdVersionInfo.Constants.Standard)]
[assembly: AssemblyFileVersion(vdVersionInfo.Constants.Standard)]
[assembly: Guid(vdVersionInfo.Constants.GUID_VECTRODRAW_RENDERFORMATS_LIB)]
[assembly: ComVisible(false)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RenderFormats.Tests")]
