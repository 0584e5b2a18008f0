// Stand-in for the AutoCAD program itself: opens one drawing, loads PriviRo.AutoCADLiveSync.dll,
// calls its extension application, raises Idle while waiting for input and runs typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    internal static class Program
    {
        private static readonly Dictionary<string, MethodInfo> PluginCommands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        private static int Main(string[] args)
        {
            var document = new Document(new Database(true, false));
            document.Database.Insunits = UnitsValue.Millimeters;
            Application.DocumentManager.MdiActiveDocument = document;
            ComponentManager.Ribbon = new RibbonControl();

            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriviRo.AutoCADLiveSync.dll"));
            // The ExtensionApplication attribute is required here, and a plug-in without it fails
            // with a null reference. AutoCAD also loads an assembly that lacks it.
            var entry = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
            foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods()))
            {
                var command = method.GetCustomAttribute<CommandMethodAttribute>();
                if (command != null) PluginCommands[command.GlobalName] = method;
            }
            entry.Initialize();
            Console.WriteLine("AutoCAD host stand-in " + Application.Version + ": loaded " + plugin.GetName().Name + "; plug-in commands: " + string.Join(", ", PluginCommands.Keys));
            Console.WriteLine("Host commands: line x,y,z x,y,z | units NAME | select ID... | list | blocks | view | ribbon | click TEXT | wait SECONDS | exit");

            // Input is read on its own thread; the main thread raises Idle whenever none is waiting.
            var input = new BlockingCollection<string>();
            var reader = new Thread(() => { string typed; while ((typed = Console.ReadLine()) != null) input.Add(typed); input.CompleteAdding(); }) { IsBackground = true };
            reader.Start();
            Console.Write("Command: ");
            while (true)
            {
                string line;
                if (document.PendingInput.TryDequeue(out line) || input.TryTake(out line, 50))
                {
                    if (Console.IsInputRedirected) Console.WriteLine(line);
                    if (!Run(document, line.Trim())) break;
                    Console.Write("Command: ");
                }
                else if (input.IsCompleted) break;
                else Application.RaiseIdle();
            }
            entry.Terminate();
            Console.WriteLine();
            return 0;
        }

        private static bool Run(Document document, string line)
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            try
            {
                switch (parts[0].ToLowerInvariant())
                {
                    case "exit": return false;
                    case "line": AddLine(document, ParsePoint(parts[1]), ParsePoint(parts[2])); break;
                    case "units":
                        document.Database.Insunits = (UnitsValue)Enum.Parse(typeof(UnitsValue), parts[1], true);
                        Console.WriteLine("units: " + document.Database.Insunits);
                        break;
                    case "select":
                        ObjectId[] chosen = ModelSpace(document).Where(id => parts.Skip(1).Contains(id.ToString())).ToArray();
                        document.Editor.SetImpliedSelection(chosen);
                        Console.WriteLine("selected: " + string.Join(" ", chosen));
                        break;
                    case "list": List(document); break;
                    case "blocks": Blocks(document); break;
                    case "view":
                        using (ViewTableRecord view = document.Editor.GetCurrentView())
                            Console.WriteLine("view: center " + view.CenterPoint + " width " + Number(view.Width) + " height " + Number(view.Height) + " target " + view.Target + " direction " + view.ViewDirection + " twist " + Number(view.ViewTwist));
                        break;
                    case "ribbon":
                        foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
                            foreach (RibbonPanel panel in tab.Panels)
                                foreach (RibbonButton button in panel.Source.Items)
                                    Console.WriteLine("tab " + tab.Title + " / panel " + panel.Source.Title + " / button \"" + button.Text + "\" runs \"" + button.CommandParameter + "\"");
                        break;
                    case "click":
                        RibbonButton pressed = ComponentManager.Ribbon.Tabs.SelectMany(t => t.Panels).SelectMany(p => p.Source.Items).FirstOrDefault(b => b.Text == line.Substring(5).Trim());
                        if (pressed == null) Console.WriteLine("no such button");
                        else pressed.CommandHandler.Execute(pressed);
                        break;
                    case "wait":
                        DateTime until = DateTime.UtcNow.AddSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture));
                        while (DateTime.UtcNow < until) { Application.RaiseIdle(); Thread.Sleep(50); }
                        break;
                    default:
                        MethodInfo method;
                        if (!PluginCommands.TryGetValue(parts[0], out method)) { Console.WriteLine("Unknown command \"" + parts[0] + "\"."); break; }
                        // Without UsePickSet a command starts with an empty pick-first selection.
                        if ((method.GetCustomAttribute<CommandMethodAttribute>().Flags & CommandFlags.UsePickSet) == 0) document.Editor.SetImpliedSelection(new ObjectId[0]);
                        // A new instance is created for every call of an instance command method,
                        // so its fields never carry over from one command to the next. AutoCAD
                        // instead keeps one instance of the class per document and reuses it.
                        method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                        break;
                }
            }
            catch (Exception ex)
            {
                Exception shown = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("Error: " + shown.Message);
            }
            return true;
        }

        private static void AddLine(Document document, Point3d start, Point3d end)
        {
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var line = new Line(start, end);
                ObjectId id = modelSpace.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
                transaction.Commit();
                Console.WriteLine("added line " + id);
            }
        }

        private static List<ObjectId> ModelSpace(Document document)
        {
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                return ((BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().ToList();
            }
        }

        private static void List(Document document)
        {
            Console.WriteLine("units: " + document.Database.Insunits);
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ModelSpace(document)) Console.WriteLine("  " + Describe((Entity)transaction.GetObject(id, OpenMode.ForRead)));
            }
            var selection = document.Editor.SelectImplied();
            Console.WriteLine("selected: " + (selection.Value == null ? "none" : string.Join(" ", selection.Value.GetObjectIds())));
        }

        private static void Blocks(Document document)
        {
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId recordId in table)
                {
                    var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
                    if (record.Name == BlockTableRecord.ModelSpace) continue;
                    Console.WriteLine("block " + record.Name + " origin " + record.Origin);
                    foreach (ObjectId id in record) Console.WriteLine("    " + Describe((Entity)transaction.GetObject(id, OpenMode.ForRead)));
                }
            }
        }

        private static string Describe(Entity entity)
        {
            var line = entity as Line;
            if (line != null) return entity.ObjectId + " line " + line.StartPoint + " " + line.EndPoint;
            var reference = (BlockReference)entity;
            return entity.ObjectId + " insert " + reference.Name + " at " + reference.Position + " scale " + Number(reference.ScaleFactors.X) + " extents " + reference.GeometricExtents;
        }

        private static Point3d ParsePoint(string text)
        {
            double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }

        private static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    }
}
