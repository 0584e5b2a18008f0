using System.Windows.Media.Imaging;

namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>
/// A reference image in the workspace. Full paths are unique in the list, so the path is also the
/// item's id.
/// </summary>
public sealed class ReferenceImageItem
{
    public ReferenceImageItem(string path, BitmapImage image)
    {
        Path = path;
        Image = image;
    }

    public string Id => Path;

    public string Path { get; }

    public BitmapImage Image { get; }
}
