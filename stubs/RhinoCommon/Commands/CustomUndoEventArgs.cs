// Part of the stand-in for the CAD host's Rhino.Commands.CustomUndoEventArgs: what a custom undo
// handler is told when its undo record is undone.
namespace Rhino.Commands
{
    public partial class CustomUndoEventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc document, uint undoSerialNumber)
        {
            Document = document;
            UndoSerialNumber = undoSerialNumber;
        }

        public RhinoDoc Document { get; }
        public uint UndoSerialNumber { get; }
    }
}
