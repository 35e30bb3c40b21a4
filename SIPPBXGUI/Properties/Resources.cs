using System.Drawing;
using System.IO;
using System.Reflection;

namespace SIPPBXGUI.Properties
{
    /// <summary>
    /// The images the forms put on their buttons, and the brand icon. Each one is read from the
    /// file embedded as SIPPBXGUI.Resources.&lt;file name&gt; (SIPPBXGUI/Resources).
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Add { get { return GetBitmap("Add.png"); } }

        internal static Bitmap Remove { get { return GetBitmap("Remove.png"); } }

        internal static Bitmap Write_Document { get { return GetBitmap("Write_Document.png"); } }

        internal static Bitmap Play { get { return GetBitmap("Play.png"); } }

        internal static Bitmap Stop { get { return GetBitmap("Stop.png"); } }

        internal static Bitmap cancel2 { get { return GetBitmap("cancel2.png"); } }

        internal static Bitmap green_small_check { get { return GetBitmap("green_small_check.png"); } }

        internal static Icon lanvaBexPBX1 { get { return new Icon(GetStream("lanvaBexPBX1.ico")); } }

        private static Stream GetStream(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("SIPPBXGUI.Resources." + name);
        }

        private static Bitmap GetBitmap(string name)
        {
            return new Bitmap(GetStream(name));
        }
    }
}
