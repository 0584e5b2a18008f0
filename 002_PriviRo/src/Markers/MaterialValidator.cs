using System;

namespace Markers;

/// <summary>Checks whether a captured material slot is still usable in a document.</summary>
internal sealed partial class MaterialValidator
{
    /// <summary>
    /// Id and revision pair from the most recent check.
    /// </summary>
    private Guid LastMaterialId;
    private uint LastRevision;
}
