namespace PriviRo.AiRender.Core.Capture;

/// <summary>
/// Rhino-free capture parameters consumed by productized provider adapters after the Rhino viewport 
/// capture seam converts host state into application DTOs.
/// Overlay flags record designer intent; live Rhino implementations may merge them with viewport display state.
/// </summary>
public sealed class CaptureRequest
{
    /// <summary>Destination canvas size handed to <c>CaptureAsync</c> after clamping.</summary>
    public PixelSize PixelSize { get; init; }

    /// <summary>Designer toggle for the reference ground grid overlay.</summary>
    public bool DrawGrid { get; init; }

    /// <summary>Designer toggle for the reference axis-icon overlay.</summary>
    public bool DrawAxes { get; init; }

    /// <summary>Designer toggle for the grid axes overlay.</summary>
    public bool DrawGridAxes { get; init; }

    /// <summary>Ask live Rhino capture to honor its transparent-background policy when supported.</summary>
    public bool TransparentBackground { get; init; }

    /// <summary>Ask Rhino capture to scale screen-sized items with the captured image when supported.</summary>
    public bool ScaleScreenItems { get; init; }

    /// <summary>Request a sidecar depth map. Providers that do not emit depth maps must still ignore this safely.</summary>
    public bool IncludeDepthMap { get; init; }
}
