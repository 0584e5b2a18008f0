namespace Markers;

/// <summary>Options of a material-match pick.</summary>
internal sealed class MatchOptions
{
}
