/*
 * Holds three settable strings describing a mask export, each starting as empty rather than null.
 */
namespace PriviRo.AiRender.UI.Controls;

public sealed class MaskExportPackage
{
    public string MaskPath { get; set; } = string.Empty;

    public string RegionGuidePath { get; set; } = string.Empty;

    public string RegionBounds { get; set; } = string.Empty;
}
