using System.Drawing;
using System.Resources;

namespace PriviRo.Properties
{
    /// <summary>
    /// The plug-in's images, looked up by name. Every image entry is a blank white placeholder of
    /// the size the contact dialog shows it at.
    /// </summary>
    internal class Resources
    {
        internal static ResourceManager ResourceManager { get; } = new PlaceholderImageManager();

        internal static Image KofiHelp
        {
            get { return (Image)ResourceManager.GetObject("KofiHelp"); }
        }

        /// <summary>
        /// Answers the image names with a new blank bitmap and anything else with null.
        /// </summary>
        private sealed class PlaceholderImageManager : ResourceManager
        {
            private static readonly string[] ImageNames = { "ContactHelp", "KofiHelp" };

            public override object GetObject(string name)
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
