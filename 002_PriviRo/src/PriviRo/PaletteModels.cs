using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace PriviRo
{
    /// <summary>
    /// A named color in a palette.
    /// </summary>
    internal sealed class PaletteColor
    {
        /// <summary>Unique identifier (e.g. "charcoal").</summary>
        public string Id { get; set; }

        /// <summary>Display name (e.g. "Charcoal").</summary>
        public string Name { get; set; }

        /// <summary>Hex string, e.g. "#2D2D2D" (used in serialized JSON).</summary>
        public string Hex { get; set; }

        /// <summary>Hover tooltip text.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DisplayName { get; internal set; }

        /// <summary>System.Drawing.Color parsed from Hex.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public Color Value
        {
            // The colour is parsed on every read. Null or empty Hex gives Color.Empty, and a
            // malformed string makes ColorTranslator.FromHtml throw.
            get { return string.IsNullOrEmpty(Hex) ? Color.Empty : ColorTranslator.FromHtml(Hex); }
        }
    }

    /// <summary>
    /// A named theme/palette of colors.
    /// </summary>
    internal sealed class PaletteTheme
    {
        public string Id { get; set; }

        public string Name { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string DisplayName { get; }
        /// <summary>
        /// This stays null when the JSON has no Colors property.
        /// </summary>
        public PaletteColor[] Colors { get; set; }
    }

}
