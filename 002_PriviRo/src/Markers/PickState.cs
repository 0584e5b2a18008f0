namespace Markers;

/// <summary>Options and result of the current pick.</summary>
internal sealed class PickState
{
    internal MatchOptions Options;
    /// <summary>
    /// Starts null until a pick is assigned.
    /// </summary>
    internal PickResult Pick;
}
