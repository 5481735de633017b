using System.Drawing;

namespace CALVELIO.Properties
{
    /// <summary>
    /// The checkbox glyphs of the user-code tree, embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("CALVELIO.Properties." + name + ".png"));
        }

        internal static Bitmap uncheck { get { return Load("uncheck"); } }
        internal static Bitmap check { get { return Load("check"); } }
        internal static Bitmap partcheck { get { return Load("partcheck"); } }
    }
}
