// Stand-in for the AutoCAD editor API (Autodesk.AutoCAD.EditorInput): the current view, the
// implied (pick-first) selection and messages written to the console.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Error }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() { return (ObjectId[])_ids.Clone(); }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        /// <summary>
        /// Plan view of the origin, 100 by 50 drawing units.
        /// </summary>
        private ViewTableRecord _view = new ViewTableRecord { CenterPoint = new Point2d(0, 0), Width = 100, Height = 50, Target = Point3d.Origin, ViewDirection = new Vector3d(0, 0, 1), ViewTwist = 0 };
        private ObjectId[] _implied = new ObjectId[0];

        public ViewTableRecord GetCurrentView() { return _view.Copy(); }

        public void SetCurrentView(ViewTableRecord view) { _view = view.Copy(); }

        public void SetImpliedSelection(ObjectId[] selectedObjects) { _implied = (ObjectId[])selectedObjects.Clone(); }

        /// <summary>
        /// An empty pick-first set gives Error, as there is nothing to hand over.
        /// </summary>
        public PromptSelectionResult SelectImplied()
        {
            return _implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_implied));
        }

        /// <summary>
        /// The console stand-in has no display to regenerate.
        /// </summary>
        public void Regen() { }

        public void WriteMessage(string message) { Console.Write(message); }
    }
}
