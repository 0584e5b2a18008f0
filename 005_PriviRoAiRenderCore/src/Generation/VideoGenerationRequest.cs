namespace PriviRo.AiRender.Core.Generation;

/// <summary>
/// Immutable once built, like the image request: every property is init-only.
/// </summary>
public sealed class VideoGenerationRequest
{
    public string ProviderId { get; init; }

    public string ModelId { get; init; }

    public string Prompt { get; init; }

    public string? FirstFrameImagePath { get; init; }

    public string ReferenceVideoUrl { get; init; }

    public bool GenerateAudio { get; init; }

    public string AspectRatio { get; init; }

    public string Resolution { get; init; }

    public int DurationSeconds { get; init; }

    public string ClientRequestId { get; init; }
}
