// Part of the stand-in for the CAD host's Rhino.RhinoDoc: the document's serial number and the
// event raised for layer changes.
using System;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        static uint lastSerialNumber;

        /// <summary>Unique for each document of the session.</summary>
        public uint RuntimeSerialNumber { get; } = ++lastSerialNumber;

        /// <summary>Raised after a layer of any document is changed or made current.</summary>
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        internal static void OnLayerTableEvent(LayerTableEventArgs e) => LayerTableEvent?.Invoke(e.Document, e);
    }
}
