using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace PriviRo
{
    /// <summary>
    /// Makes planar faces from the selected curves
    /// </summary>
    public class pMakeFaces : MakeFacesCommandBase
    {
        public pMakeFaces()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static pMakeFaces Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pMakeFaces";

        /// <summary>
        /// Uses the picked curves as they are. The base does not dispose them.
        /// </summary>
        protected override Result GetWorkingCurves(RhinoDoc doc, out List<Curve> workingCurves, out bool disposeWorkingCurves)
        {
            disposeWorkingCurves = false;
            return SelectCurves(doc, out workingCurves);
        }
    }
}
