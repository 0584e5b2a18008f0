/*
 * Holds fixed lists of image output presets: one covering the 1K, 2K and 4K tiers in five aspect
 * ratios, and one with only the 2K tier. Every entry comes from one helper that pairs a tier label
 * and a ratio label with a capture pixel size.
 */
using System.Collections.Generic;
using PriviRo.AiRender.Core.Capture;

namespace PriviRo.AiRender.Core.Capabilities
{
    public static class BuiltInImageCapabilities
    {
        /// <summary>
        /// Within each tier the long side equals the tier base (1024, 2048 or 4096), so 16:9 runs
        /// 1024x576, then 2048x1152, then 4096x2304.
        /// </summary>
        public static IReadOnlyList<OutputPreset> Seedream { get; } = new[]
        {
            Preset("1K", "16:9", 1024, 576),
            Preset("1K", "4:3", 1024, 768),
            Preset("1K", "1:1", 1024, 1024),
            Preset("1K", "3:4", 768, 1024),
            Preset("1K", "9:16", 576, 1024),
            Preset("2K", "16:9", 2048, 1152),
            Preset("2K", "4:3", 2048, 1536),
            Preset("2K", "1:1", 2048, 2048),
            Preset("2K", "3:4", 1536, 2048),
            Preset("2K", "9:16", 1152, 2048),
            Preset("4K", "16:9", 4096, 2304),
            Preset("4K", "4:3", 4096, 3072),
            Preset("4K", "1:1", 4096, 4096),
            Preset("4K", "3:4", 3072, 4096),
            Preset("4K", "9:16", 2304, 4096),
        };

        public static IReadOnlyList<OutputPreset> Seedream2K { get; } = new[]
        {
            Preset("2K", "16:9", 2048, 1152),
            Preset("2K", "4:3", 2048, 1536),
            Preset("2K", "1:1", 2048, 2048),
            Preset("2K", "3:4", 1536, 2048),
            Preset("2K", "9:16", 1152, 2048),
        };

        /// <summary>
        /// The tier label fills both the UI and provider values, and the ratio label is stored as
        /// given rather than derived from width and height.
        /// </summary>
        private static OutputPreset Preset(string resolution, string aspectRatio, int width, int height)
        {
            return new OutputPreset
            {
                UiValue = resolution,
                ProviderValue = resolution,
                AspectRatio = aspectRatio,
                CapturePixelSize = new PixelSize(width, height),
            };
        }
    }
}
