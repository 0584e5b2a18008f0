using System;

namespace Markers;

/// <summary>Error raised while matching materials.</summary>
internal sealed partial class MatchException : Exception
{
}
