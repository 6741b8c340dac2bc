/*
 * Tray icons are read on demand from the assembly's embedded .ico resources.
 */
namespace Velvotro.Properties {
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// The tray icons, embedded in the exe as Resources\*.ico.
    /// </summary>
    internal class Resources {

        internal static Icon tray_icon {
            get {
                return LoadIcon("tray_icon");
            }
        }

        internal static Icon updating1 {
            get {
                return LoadIcon("updating1");
            }
        }

        internal static Icon updating2 {
            get {
                return LoadIcon("updating2");
            }
        }

        /// <summary>
        /// Every property get builds a new Icon, so each caller receives its own instance. The
        /// resource name is "Velvotro.Resources." plus the given name plus ".ico".
        /// </summary>
        private static Icon LoadIcon(string name) {
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("Velvotro.Resources." + name + ".ico")) {
                return new Icon(s);
            }
        }
    }
}
