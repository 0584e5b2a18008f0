/*
 * A display conduit for one document that holds the current pick result, its preview brep and the
 * match options used to draw the preview of the picked target.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Markers;

/// <summary>Draws the preview of the picked material target.</summary>
internal sealed partial class MatchPreviewConduit : DisplayConduit
{
    private readonly RhinoDoc Document;
    private PickResult Pick;
    private Brep PreviewBrep;
    private MatchOptions Options;

    internal MatchPreviewConduit(RhinoDoc Document)
    {
        this.Document = Document;
    }

    internal void Clear()
    {
        // Clear drops all three references.
        Pick = null;
        PreviewBrep = null;
        Options = null;
    }
}
