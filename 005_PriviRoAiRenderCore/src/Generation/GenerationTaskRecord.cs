/*
 * Holds the mutable state of one generation task; property initializers give a new record schema
 * version 1, the Image media type, the Preparing state, one output, empty strings and empty lists.
 */
using System;
using System.Collections.Generic;

namespace PriviRo.AiRender.Core.Generation;

public sealed class GenerationTaskRecord
{
    public int SchemaVersion { get; set; } = 1;

    public string TaskId { get; set; } = string.Empty;

    public GenerationMediaType MediaType { get; set; } = GenerationMediaType.Image;

    public string ProviderId { get; set; } = string.Empty;

    public string ModelId { get; set; } = string.Empty;

    public GenerationTaskState State { get; set; } = GenerationTaskState.Preparing;

    /// <summary>
    /// Stays null until a caller assigns progress, and nothing here limits its range.
    /// </summary>
    public double? Progress01 { get; set; }

    public string? RemoteJobId { get; set; }

    public string Prompt { get; set; } = string.Empty;

    public int OutputCount { get; set; } = 1;

    public string AspectRatio { get; set; } = string.Empty;

    public string Resolution { get; set; } = string.Empty;

    public int? DurationSeconds { get; set; }

    public string ReferenceVideoUrl { get; set; } = string.Empty;

    public int? ReferenceVideoDurationSeconds { get; set; }

    public bool GenerateAudio { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until assigned, unlike the text properties given
    /// string.Empty; the depth, mask and region guide paths behave the same way.
    /// </summary>
    public string InputPath { get; set; }

    public string DepthInputPath { get; set; }

    public bool IsLocalEdit { get; set; }

    public string MaskInputPath { get; set; }

    public string RegionGuideInputPath { get; set; }

    public string RegionBounds { get; set; } = string.Empty;

    public bool UsedNativeMask { get; set; }

    /// <summary>
    /// Starts as an empty list, so paths can be added to a new record directly.
    /// </summary>
    public List<string> ReferenceInputPaths { get; set; } = [];

    public string? FailureCode { get; set; }

    public string? FailureMessage { get; set; }

    /// <summary>
    /// Holds the default DateTimeOffset until set, and nothing here updates UpdatedAtUtc when other
    /// properties change.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public List<GenerationResult> Results { get; set; } = [];
}
