// Stand-in for the CAD host's Rhino.Commands: the command base class and its results.
using System;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0 }

    public abstract partial class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>How the host runs a typed command.</summary>
        internal Result Execute(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }

    public partial class CustomUndoEventArgs : EventArgs
    {
    }
}
