/*
 * Maps a model id to its capabilities by case-insensitive substring matching, testing the most
 * specific patterns first and falling back to a fixed single-option set when nothing matches.
 */
using System;
using System.Linq;

namespace PriviRo.AiRender.Core.Capabilities;

public static class VideoModelCapabilityResolver
{
    /// <summary>
    /// Every recognised model shares this same array instance as its ratio list.
    /// </summary>
    private static readonly string[] Ratios =
    {
        "21:9",
        "16:9",
        "4:3",
        "1:1",
        "3:4",
        "9:16"
    };

    private static readonly int[] PreferredDurations = { 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

    public static VideoModelCapabilities Resolve(string? modelId)
    {
        var value = modelId ?? string.Empty;
        // Order matters: fast and mini ids also contain the plain 2.0 pattern, so they must be
        // tested before it.
        if (Contains(value, "seedance-2-5"))
        {
            return Create(new[] { "480p", "720p", "1080p", "4k" }, 4, 15);
        }

        if (Contains(value, "seedance-2-0-fast") ||
            Contains(value, "seedance-2.0-fast") ||
            Contains(value, "seedance-2-0-mini") ||
            Contains(value, "seedance-2.0-mini"))
        {
            return Create(new[] { "480p", "720p" }, 4, 15);
        }

        if (Contains(value, "seedance-2-0") ||
            Contains(value, "seedance-2.0"))
        {
            return Create(new[] { "480p", "720p", "1080p" }, 4, 12);
        }

        // Null or unrecognised ids, the empty string included, end here.
        return new VideoModelCapabilities
        {
            AspectRatios = new[] { "16:9" },
            Resolutions = new[] { "720p" },
            Durations = new[] { 5 }
        };
    }

    /// <summary>
    /// Filters the shared duration list to the inclusive range; for 4 to 12 this keeps nine values,
    /// 4 through 12.
    /// </summary>
    private static VideoModelCapabilities Create(string[] resolutions, int minimumDuration, int maximumDuration)
    {
        return new VideoModelCapabilities
        {
            AspectRatios = Ratios,
            Resolutions = resolutions,
            Durations = PreferredDurations
                .Where(duration => duration >= minimumDuration && duration <= maximumDuration)
                .ToArray()
        };
    }

    private static bool Contains(string value, string part)
    {
        return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
