// Stand-in for the applications at the other end of the project's named pipes. The first
// argument picks the role to play; each role lives in its own file.
using System;

namespace LiveSyncPeer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "rhino": return RhinoForAutoCAD.Run();
                case "sketchup": return SketchUpRole.Run();
                default:
                    Console.WriteLine("usage: LiveSyncPeer.exe ROLE");
                    Console.WriteLine("  rhino   plays Rhino, the receiving program for the AutoCAD plug-in (part 001)");
                    Console.WriteLine("  sketchup  plays the SketchUp extension for the Rhino plug-in (part 002)");
                    return 2;
            }
        }
    }
}
