namespace PriviRo;

/// <summary>Material match command that keeps the source object's mapping coordinates.</summary>
public sealed partial class PMatchMaterialAlignCommand : PMatchMaterialCommand
{
    public override string EnglishName => "PMatchMaterialAlign";

    /// <summary>
    /// Makes the base match command keep the source object's mapping coordinates.
    /// </summary>
    protected override bool UseSourceMappingCoordinates => true;
}
