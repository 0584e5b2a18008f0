// Stand-in for the CAD host program: creates a document, loads PriviRo.dll, creates its plug-in
// object and every command class, then reads typed commands from the console. Besides the
// plug-in's commands it knows the few commands needed to make and read input (type "help").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriviRo.dll");
            var assembly = Assembly.LoadFrom(path);
            var doc = new RhinoDoc();

            var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var plugInType in types.Where(t => typeof(PlugIn).IsAssignableFrom(t)))
            {
                Activator.CreateInstance(plugInType);
                Console.WriteLine($"Loaded plug-in {plugInType.FullName} from {Path.GetFileName(path)}");
            }
            var commands = types.Where(t => typeof(Command).IsAssignableFrom(t))
                .Select(t => (Command)Activator.CreateInstance(t)).ToList();
            Console.WriteLine("Commands: " + string.Join(", ", commands.Select(c => c.EnglishName)));

            var host = new HostCommands(doc);
            while (true)
            {
                var line = CommandLineReader.Read("Command");
                if (line == null || line.Equals("exit", StringComparison.OrdinalIgnoreCase)) break;
                if (line.Length == 0) continue;
                var command = commands.FirstOrDefault(c => SameName(c.EnglishName, line));
                if (command != null)
                {
                    Result result;
                    try
                    {
                        result = command.Execute(doc, RunMode.Interactive);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{command.EnglishName} threw: {ex}");
                        continue;
                    }
                    Console.WriteLine($"{command.EnglishName}: {result}");
                }
                else if (!host.Run(line))
                    Console.WriteLine($"Unknown command: {line}");
            }
            doc.Close();
            return 0;
        }

        /// <summary>Names match without regard to case or a leading underscore.</summary>
        static bool SameName(string englishName, string typed) =>
            string.Equals(englishName.TrimStart('_'), typed.TrimStart('_'), StringComparison.OrdinalIgnoreCase);
    }
}
