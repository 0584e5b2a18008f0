// Stand-in for the CAD host's Rhino.Input: getter results and the one-call getters.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 8, Object = 14 }

    public static partial class RhinoGet
    {
        /// <summary>With acceptNothing, Enter keeps the value and succeeds.</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
        {
            var get = new GetNumber();
            get.SetCommandPrompt(prompt);
            get.AcceptNothing(acceptNothing);
            if (acceptNothing) get.SetDefaultNumber(outputNumber);
            if (get.Get() != GetResult.Number) return get.CommandResult();
            outputNumber = get.Number();
            return Result.Success;
        }

        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            var get = new GetObject();
            get.SetCommandPrompt(prompt);
            get.GeometryFilter = filter;
            get.AcceptNothing(acceptNothing);
            rhObjects = get.GetMultiple(1, 0) == GetResult.Object ? get.Objects() : null;
            return get.CommandResult();
        }
    }
}
