using System.Drawing;
using System.Globalization;
using System.Resources;

namespace PriviRo.Properties
{
    /// <summary>
    /// The plug-in's images, looked up by name. Every image entry is a blank white placeholder of
    /// the size the contact dialog shows it at.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new PlaceholderImageManager();
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static Image KofiHelp
        {
            get { return (Image)ResourceManager.GetObject("KofiHelp", resourceCulture); }
        }

        /// <summary>
        /// Answers the image names with a new blank bitmap and anything else with null.
        /// </summary>
        private sealed class PlaceholderImageManager : ResourceManager
        {
            private static readonly string[] ImageNames = { "ContactHelp", "KofiHelp" };

            public override object GetObject(string name)
            {
                return GetObject(name, null);
            }

            public override object GetObject(string name, CultureInfo culture)
            {
                if (System.Array.IndexOf(ImageNames, name) < 0)
                    return null;

                var image = new Bitmap(240, 130);
                using (var graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.White);
                return image;
            }
        }
    }
}
