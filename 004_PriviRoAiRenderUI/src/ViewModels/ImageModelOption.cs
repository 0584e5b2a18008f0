namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>
/// One entry of a model picker; the catalog supplies the id, which also serves as the shown name.
/// </summary>
public sealed class ImageModelOption
{
    public ImageModelOption(string modelId, string displayName)
    {
        ModelId = modelId;
        DisplayName = displayName;
    }

    public string ModelId { get; }

    public string DisplayName { get; }
}
