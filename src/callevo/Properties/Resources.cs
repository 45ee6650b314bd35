using System.Drawing;
using System.Globalization;
using System.IO;

namespace callevo.Properties
{
    /// <summary>
    /// The application's icon resources, read from the icons embedded under assets/.
    /// A missing icon gives null, which ResourceHelper replaces with a system icon.
    /// </summary>
    internal class Resources
    {
        internal static CultureInfo? Culture { get; set; }

        internal static Icon? about => LoadIcon("about.ico");
        internal static Icon? about2 => LoadIcon("about2.ico");
        internal static Icon? mbx => LoadIcon("mbx.ico");
        internal static Icon? MBXRemote => LoadIcon("MBXRemote.ico");

        private static Icon? LoadIcon(string fileName)
        {
            using Stream? stream = typeof(Resources).Assembly.GetManifestResourceStream($"callevo.assets.{fileName}");
            return stream == null ? null : new Icon(stream);
        }
    }
}
