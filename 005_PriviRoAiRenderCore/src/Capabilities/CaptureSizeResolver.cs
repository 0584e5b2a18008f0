/*
 * Finds the output preset for a resolution value and an aspect ratio by joining both, trimmed,
 * into one key that is compared without regard to case. The constructor rejects a null or empty
 * preset list and any two presets with the same key, so each lookup matches at most one preset. An
 * unknown pair throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviRo.AiRender.Core.Capabilities;

/// <summary>
/// ローカライズやスキーマ変更に依存しない不変キーで解像度を解決する。
/// </summary>
public sealed class CaptureSizeResolver
{
    private readonly IReadOnlyList<OutputPreset> _presets;

    /// <summary>リゾルバを構築する。</summary>
    public CaptureSizeResolver(IReadOnlyList<OutputPreset> presets)
    {
        _presets = presets ?? throw new ArgumentNullException(nameof(presets));

        if (_presets.Count == 0)
        {
            throw new ArgumentException("At least one output preset is required.", nameof(presets));
        }

        // Also throws if any preset has a blank value. For example, " 4k " with "16:9" and "4K"
        // with "16:9" give keys that differ only by case, so they count as duplicates.
        var duplicate = _presets
            .GroupBy(preset => MakeKey(preset.UiValue, preset.AspectRatio), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException("Duplicate output preset: " + duplicate.Key, nameof(presets));
        }
    }

    /// <summary>出力プリセットを解決する。</summary>
    public OutputPreset Resolve(string uiValue, string aspectRatio)
    {
        var key = MakeKey(uiValue, aspectRatio);
        // Scans the presets in order and rebuilds each candidate's key on every call.
        return _presets.FirstOrDefault(candidate =>
                   string.Equals(MakeKey(candidate.UiValue, candidate.AspectRatio), key, StringComparison.OrdinalIgnoreCase))
               ?? throw new KeyNotFoundException("Output preset is not supported: " + key);
    }

    private static string MakeKey(string uiValue, string aspectRatio)
    {
        if (string.IsNullOrWhiteSpace(uiValue) || string.IsNullOrWhiteSpace(aspectRatio))
        {
            throw new ArgumentException("Resolution and aspect ratio are required.");
        }

        return uiValue.Trim() + "|" + aspectRatio.Trim();
    }
}
