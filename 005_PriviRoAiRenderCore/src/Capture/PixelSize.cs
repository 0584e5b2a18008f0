namespace PriviRo.AiRender.Core.Capture;

/// <summary>
/// Width and height in pixels; shown as "2048 × 1152".
/// </summary>
public sealed class PixelSize
{
    public PixelSize(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }

    public override string ToString() => $"{Width} × {Height}";
}
