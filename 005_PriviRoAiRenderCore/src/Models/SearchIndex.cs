namespace PriviRo.AiRender.Core.Models;

/// <summary>Search index entry of a part: its title and the name of the material it uses.</summary>
public sealed class SearchIndex
{
    public string PartId { get; set; }

    public string Title { get; set; }

    public string Material { get; set; }

    public override string ToString() => $"{Title} ({PartId}), 材质 {Material}";
}
