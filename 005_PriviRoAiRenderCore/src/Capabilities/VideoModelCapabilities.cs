/*
 * Lists what a video model accepts: aspect ratios, resolution labels and durations in seconds,
 * each empty unless set at construction.
 */
using System;
using System.Collections.Generic;

namespace PriviRo.AiRender.Core.Capabilities;

public sealed class VideoModelCapabilities
{
    public IReadOnlyList<string> AspectRatios { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Resolutions { get; init; } = Array.Empty<string>();

    public IReadOnlyList<int> Durations { get; init; } = Array.Empty<int>();
}
