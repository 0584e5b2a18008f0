// Stand-in for the CAD host's layer table event (RhinoDoc.LayerTableEvent) arguments.
using System;

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Modified, Current }

    public partial class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc document, LayerTableEventType eventType, Layer oldState)
        {
            Document = document;
            EventType = eventType;
            OldState = oldState;
        }

        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }

        /// <summary>Modified: the layer as it was before the change. Current: the layer that was current.</summary>
        public Layer OldState { get; }
    }
}
