// Stand-in for the CAD host's Rhino.RhinoDoc: one model with its object, layer and view tables.
using System;
using Rhino.Display;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        internal RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
            ActiveDoc = this;
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<DocumentEventArgs> CloseDocument;

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; }

        /// <summary>Closes the document: raises CloseDocument and clears ActiveDoc.</summary>
        internal void Close()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            if (ActiveDoc == this) ActiveDoc = null;
        }
    }

    public partial class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc document) { Document = document; }

        public RhinoDoc Document { get; }
    }
}
