// Stand-in for the CAD host's layer table (RhinoDoc.Layers). Deleted layers keep their index.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects.Tables
{
    public partial class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc doc;
        readonly List<Layer> layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc)
        {
            this.doc = doc;
            Add("Default", Color.Black);
        }

        public int CurrentLayerIndex { get; private set; }

        public Layer this[int index] => layers[index];

        /// <summary>Enumerates a snapshot of the layers that are not deleted, so the table may change
        /// meanwhile.</summary>
        public IEnumerator<Layer> GetEnumerator() => layers.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Layer FindName(string layerName) => layers.FirstOrDefault(l => !l.IsDeleted && l.Name == layerName);

        /// <summary>Whether the index is that of a layer that is not deleted.</summary>
        internal bool Exists(int layerIndex) => layerIndex >= 0 && layerIndex < layers.Count && !layers[layerIndex].IsDeleted;

        /// <summary>The new layer's index, or -1 when the name is in use.</summary>
        public int Add(string layerName, Color layerColor)
        {
            if (string.IsNullOrEmpty(layerName) || FindName(layerName) != null) return -1;
            layers.Add(new Layer { Name = layerName, Color = layerColor, Index = layers.Count });
            return layers.Count - 1;
        }

        /// <summary>Raises RhinoDoc.LayerTableEvent with the layer that was current.</summary>
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (!Exists(layerIndex)) return false;
            var old = layers[CurrentLayerIndex];
            CurrentLayerIndex = layerIndex;
            RhinoDoc.OnLayerTableEvent(new LayerTableEventArgs(doc, LayerTableEventType.Current, old));
            return true;
        }

        /// <summary>The current layer and layers holding objects cannot be deleted.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            if (!Exists(layerIndex) || layerIndex == CurrentLayerIndex) return false;
            if (doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex))
            {
                if (!quiet) RhinoApp.WriteLine($"Layer {layers[layerIndex].Name} holds objects and cannot be deleted.");
                return false;
            }
            layers[layerIndex].IsDeleted = true;
            return true;
        }
    }
}
