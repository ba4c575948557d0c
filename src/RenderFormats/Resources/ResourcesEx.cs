using VectorDraw.Serialize;

namespace RenderFormats.Resources
{
    /// <summary>
    /// Loads script text that is embedded as a manifest resource in this assembly, using this
    /// class's type to locate the assembly.
    /// </summary>
    static class ResourcesEx
    {
        private const string ResourcePath = "RenderFormats.Resources";
        internal static string GetJavaScript(string scriptname)
        {
            // The resource name is built under ResourcePath, so a script must be embedded in the
            // RenderFormats.Resources namespace folder to be found.
            return vdResourceManager.GetResourceText(typeof(RenderFormats.Resources.ResourcesEx), scriptname, ResourcePath, "", false);
        }

    }
}
