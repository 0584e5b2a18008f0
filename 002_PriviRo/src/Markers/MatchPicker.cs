/*
 * Runs as a viewport mouse callback for the material match commands and tracks the press state of
 * a pick session. It owns a preview conduit, a point snapper, a 16 ms UI timer and two custom
 * cursors, all created in the constructor. Mouse handlers act only while a session exists. Dispose
 * stops the timer, restores view redraw, switches off and clears the preview, and releases both
 * cursors.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace Markers;

/// <summary>Interactive viewport picker for the material match commands.</summary>
internal sealed partial class MatchPicker : MouseCallback, IDisposable, System.Windows.Forms.IMessageFilter
{
    private readonly RhinoDoc Document;
    private readonly PointSnapper Snapper;
    private readonly bool AllowsMultipleSelection;
    private readonly MatchPreviewConduit Conduit;
    private readonly System.Windows.Forms.Timer VisualUpdateTimer;
    private readonly CustomCursor NormalCursor;
    private readonly CustomCursor PickCursor;
    private PickState Session;
    private RhinoView ActiveView;
    private Point DownLocation;
    private Point LastLocation;
    private uint DownSerialNumber;
    private Guid CommandCancellationSession;
    private bool MousePressed;
    private bool MouseMoved;
    private bool IsCommandCapturingSurfaceSelection;
    private bool CloseCommandAfterPick;
    private MatchOptions ActiveOptions;
    private PickResult Candidate;
    private MatchOptions HoverOptions;
    private int SelectionRevision;

    internal MatchPicker(RhinoDoc Document, bool AllowsMultipleSelection = false)
    {
        this.Document = Document;
        this.AllowsMultipleSelection = AllowsMultipleSelection;
        Snapper = new PointSnapper();
        Conduit = new MatchPreviewConduit(Document);
        VisualUpdateTimer = new System.Windows.Forms.Timer()
        {
            Interval = 16,
        };
        VisualUpdateTimer.Tick += VisualUpdateTimer_Tick;
        NormalCursor = new CustomCursor(false);
        PickCursor = new CustomCursor(true);
    }

    protected override void OnMouseUp(MouseCallbackEventArgs E)
    {
        // Ignores releases with no active session or with no recorded press, such as a press that
        // OnMouseLeave already reset.
        if (Session is null || !MousePressed)
            return;
        // Cleared before TryCaptureMouseUp runs, so the press ends even if that call throws.
        MousePressed = false;
        // Setting Cancel to true would keep Rhino from handling the release. Since
        // TryCaptureMouseUp returns false, the release always passes through.
        E.Cancel = TryCaptureMouseUp(E);
    }

    protected override void OnMouseLeave(MouseCallbackEventArgs E)
    {
        if (Session is null)
            return;
        // Leaving the viewport abandons any press and drag, and both points return to Point.Empty,
        // so the next press starts fresh.
        MousePressed = false;
        MouseMoved = false;
        DownLocation = Point.Empty;
        LastLocation = Point.Empty;
    }

    /// <summary>Messages are passed on unfiltered.</summary>
    public bool PreFilterMessage(ref System.Windows.Forms.Message Message) => false;

    private void VisualUpdateTimer_Tick(object Sender, EventArgs E)
    {
    }

    /// <summary>True when the release completed a pick; this picker completes none.</summary>
    private bool TryCaptureMouseUp(MouseCallbackEventArgs E) => false;

    public void Dispose()
    {
        // The handler is detached before Stop and Dispose, so no tick can run during teardown.
        VisualUpdateTimer.Tick -= VisualUpdateTimer_Tick;
        VisualUpdateTimer.Stop();
        VisualUpdateTimer.Dispose();
        // Leaves view redraw enabled and forces one redraw.
        Document.Views.RedrawEnabled = true;
        Document.Views.Redraw();
        // Switches the preview off and drops its pick, brep and options.
        Conduit.Enabled = false;
        Conduit.Clear();
        NormalCursor.Dispose();
        PickCursor.Dispose();
    }
}
