namespace PriviRo.AiRender.Core.Models;

/// <summary>A material of the parts database.</summary>
public sealed class MaterialDefinition
{
    public string Name { get; set; }

    /// <summary>Diffuse colour as #RRGGBB.</summary>
    public string Color { get; set; }
}
