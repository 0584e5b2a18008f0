using System;
using Rhino.Geometry;

namespace Markers;

/// <summary>Object, component and material hit by a viewport pick.</summary>
internal sealed class PickResult
{
    internal Guid ObjectId;
    /// <summary>
    /// ComponentIndex.Unset refers to the whole object rather than a sub-object.
    /// </summary>
    internal ComponentIndex Component;
    internal uint ComponentFlags;
    internal Guid MaterialId;
    internal string Label;
}
