/*
 * A static flag whose getter always returns true and whose setter ignores any value.
 */
namespace RenderFormats
{
    public static class Dump
    {
        public static bool StartUp
        {
            get { return true; }
            set { }
        }
    }
}
