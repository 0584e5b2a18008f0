// Part of the RhinoCommon stand-in: the host's command line is the console. A prompt is written,
// one line is read; a "drag ..." line feeds the mouse callbacks and the prompt is asked again.
using System;
using Rhino.UI;

namespace Rhino.Input
{
    internal static class CommandLineReader
    {
        /// <summary>The trimmed line, or null at the end of input.</summary>
        internal static string Read(string prompt)
        {
            while (true)
            {
                Console.Write(prompt + ": ");
                var line = Console.In.ReadLine();
                if (line == null)
                {
                    Console.WriteLine();
                    return null;
                }
                line = line.Trim();
                if (Console.IsInputRedirected) Console.WriteLine(line);
                if (!MouseCallback.TryFeed(line)) return line;
            }
        }
    }
}
