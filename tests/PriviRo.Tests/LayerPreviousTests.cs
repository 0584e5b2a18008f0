/*
 * Tests layer history: the command that steps the document's layers back one recorded change per
 * run, and the generic history stack underneath it, which has a fixed capacity, skips repeats and
 * truncates past the cursor.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Analysis;
using PriviRo.PLayerPrevious;
using Rhino;
using Rhino.Commands;
using Xunit;

namespace PriviRo.Tests
{
    /// <summary>PLayerPrevious through the stand-in document, and the history stack it rests on.</summary>
    [Collection("RhinoDoc")]
    public class LayerPreviousTests
    {
        [Fact]
        public void LayerPrevious_StepsBackOneChangeEachRunUntilNothingIsLeft_AndIsUndoable()
        {
            _ = new PriviRoPlugIn();
            var doc = new RhinoDoc();
            var walls = doc.Layers.Add("Walls", Color.Red);
            var hidden = doc.Layers[walls].Copy();
            hidden.IsVisible = false;
            // Two changes are recorded, first this visibility edit and then the current-layer
            // switch, so the runs below undo them newest first.
            doc.Layers.Modify(hidden, walls, true);
            doc.Layers.SetCurrentLayerIndex(walls, true);
            var command = new PLayerPreviousCommand();

            Assert.Equal(Result.Success, command.Execute(doc, RunMode.Interactive));
            Assert.Equal(0, doc.Layers.CurrentLayerIndex);
            Assert.False(doc.Layers[walls].IsVisible);
            Assert.Equal(Result.Success, command.Execute(doc, RunMode.Interactive));
            Assert.True(doc.Layers[walls].IsVisible);
            // With both changes stepped back nothing is left, and the command reports Nothing
            // rather than failing.
            Assert.Equal(Result.Nothing, command.Execute(doc, RunMode.Interactive));

            // Undo reverts the latest run, which had restored visibility, so the layer is hidden
            // again; the undo record carries the command name.
            Assert.Equal("PLayerPrevious", doc.Undo());
            Assert.False(doc.Layers[walls].IsVisible);
        }

        static List<int> StepBackAll(HistoryStack<int> stack)
        {
            var items = new List<int>();
            while (stack.TryStepBack(out var item)) items.Add(item);
            return items;
        }

        [Fact]
        public void HistoryStack_KeepsCapacityEntries_SkipsRepeats_AndDropsEntriesPastTheCursor()
        {
            var stack = new HistoryStack<int>((a, b) => a == b);
            for (var i = 0; i < 20; i++) stack.Push(i);
            Assert.False(stack.Push(19));
            // After twenty pushes only 5 to 19 remain; stepping back from 19 yields 18 down to 5,
            // so the entry under the cursor is never returned.
            Assert.Equal(Enumerable.Range(5, 14).Reverse(), StepBackAll(stack));

            Assert.True(stack.Push(100));
            // Stepping back left the cursor on 5, so pushing 100 drops 6 to 19 and leaves only 5
            // and 100.
            Assert.Equal(new[] { 5 }, StepBackAll(stack));
        }
    }
}
