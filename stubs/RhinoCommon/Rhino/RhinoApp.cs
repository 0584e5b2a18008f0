// Stand-in for the CAD host's Rhino.RhinoApp: the command line is the console.
using System;

namespace Rhino
{
    public static partial class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}
