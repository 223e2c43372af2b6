/*
 * Exposes the component icons as bitmaps, each read anew from the embedded PNG resource named
 * after its property on every access.
 */
using System.Drawing;

namespace Bravovio.Properties
{
    /// <summary>The components' icons, blank 24×24 placeholders embedded in the assembly.</summary>
    internal static class Resources
    {
        internal static Bitmap AnimModel => Load("AnimModel");
        internal static Bitmap ConstructAnim => Load("ConstructAnim");
        internal static Bitmap KeyFrame => Load("KeyFrame");

        private static Bitmap Load(string name)
            => new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream($"Bravovio.Resources.{name}.png"));
    }
}
