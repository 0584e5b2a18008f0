/*
 * Turns a resolution label and aspect ratio into pixel dimensions: the label sets the short edge,
 * the ratio derives the long edge, and an unknown value of either throws ArgumentException.
 */
using System;
using PriviRo.AiRender.Core.Capture;

namespace PriviRo.AiRender.Core.Capabilities;

public static class VideoOutputSizeResolver
{
    public static PixelSize Resolve(string resolution, string aspectRatio)
    {
        var shortEdge = ParseShortEdge(resolution);

        // Portrait ratios swap the edges; for 480p at 16:9 the width is 853.33, which rounds to
        // 853 and is then bumped to 854.
        return aspectRatio switch
        {
            "16:9" => new PixelSize(RoundEven(shortEdge * 16d / 9d), shortEdge),
            "9:16" => new PixelSize(shortEdge, RoundEven(shortEdge * 16d / 9d)),
            "4:3" => new PixelSize(RoundEven(shortEdge * 4d / 3d), shortEdge),
            "3:4" => new PixelSize(shortEdge, RoundEven(shortEdge * 4d / 3d)),
            "1:1" => new PixelSize(shortEdge, shortEdge),
            "21:9" => new PixelSize(RoundEven(shortEdge * 21d / 9d), shortEdge),
            _ => throw new ArgumentException("不支持的视频比例。", nameof(aspectRatio))
        };
    }

    private static int ParseShortEdge(string resolution)
    {
        return (resolution ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "480p" => 480,
            "720p" => 720,
            "1080p" => 1080,
            "4k" => 2160,
            _ => throw new ArgumentException("不支持的视频分辨率。", nameof(resolution))
        };
    }

    private static int RoundEven(double value)
    {
        var rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        // Odd results move up, never down, to the next even number.
        return rounded % 2 == 0 ? rounded : rounded + 1;
    }
}
