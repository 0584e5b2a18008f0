/*
 * Holds one image generation job as immutable init-only values covering which service and model to
 * use, the prompt, source and guide image paths, output shape and a client request id. Nothing
 * here sets defaults or validates, so any string or list left unset stays null.
 */
namespace PriviRo.AiRender.Core.Generation;

using System.Collections.Generic;
using PriviRo.AiRender.Core.Capture;

public sealed class ImageGenerationRequest
{
    public string ProviderId { get; init; }

    public string ModelId { get; init; }

    public string Prompt { get; init; }

    public string BaseImagePath { get; init; }

    public string DepthImagePath { get; init; }

    public bool IsLocalEdit { get; init; }

    public string MaskImagePath { get; init; }

    public string RegionGuideImagePath { get; init; }

    public string RegionBounds { get; init; }

    public bool UseNativeMask { get; init; }

    public IReadOnlyList<string> ReferenceImagePaths { get; init; }

    public PixelSize OutputSize { get; init; }

    public string ProviderResolutionValue { get; init; }

    /// <summary>
    /// Stays 0 unless the caller sets it; no minimum is enforced here.
    /// </summary>
    public int OutputCount { get; init; }

    public string ClientRequestId { get; init; }

    /// <summary>
    /// Sent to the service as its watermark switch; false unless the caller turns it on.
    /// </summary>
    public bool AllowProviderWatermark { get; init; }
}
