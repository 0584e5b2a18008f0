namespace PriviRo.AiRender.Core.Capture;

/// <summary>
/// Camera details recorded with a viewport capture.
/// </summary>
public sealed class ViewportCameraMetadata
{
    public string ViewName { get; init; } = string.Empty;
}
