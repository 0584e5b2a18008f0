// Part of the stand-in for the CAD host's layer table: changing the settings of a layer.
namespace Rhino.DocObjects.Tables
{
    public partial class LayerTable
    {
        /// <summary>Gives the layer at the index the settings of newSettings (its id and index stay) and
        /// raises RhinoDoc.LayerTableEvent with the layer as it was.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (!Exists(layerIndex)) return false;
            var old = layers[layerIndex];
            var layer = newSettings.Copy();
            layer.Id = old.Id;
            layer.Index = layerIndex;
            layers[layerIndex] = layer;
            RhinoDoc.OnLayerTableEvent(new LayerTableEventArgs(doc, LayerTableEventType.Modified, old));
            return true;
        }
    }
}
