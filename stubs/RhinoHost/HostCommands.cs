// Part of the CAD host stand-in: the host's own commands that make and read input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace RhinoHost
{
    internal sealed class HostCommands
    {
        const string Help =
@"Host commands:
  polyline [name=N] x,y,z ...     open polyline curve
  closed [name=N] x,y,z ...       closed polyline curve (back to its first point)
  box [name=N] x0,y0,z0 x1,y1,z1  box (brep of six faces) between two corners
  mapping n size                  box texture mapping (cube of that size at 0,0,0) on object n
  mesh x,y,z ... / a,b,c[,d] ...  mesh: vertices, then faces as vertex indices
  list                            objects (number, id, kind, layer, material, mappings, geometry)
  layers                          layers (current one marked *)
  addlayer NAME                   new layer
  hide|show|lock|unlock|current NAME   change a layer
  undo                            undo the last undo record
  view                            the active view's camera
  exit
At a prompt: objects by list number (3), a part as 3:face1 or 3:cv2, a point x,y,z,
an option name, Enter for nothing, cancel for Escape, drag x1,y1 x2,y2 to drag in the view.";

        readonly RhinoDoc doc;

        internal HostCommands(RhinoDoc doc) { this.doc = doc; }

        /// <summary>False when the line is no host command.</summary>
        internal bool Run(string line)
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var args = words.Skip(1).ToArray();
            switch (words[0].ToLowerInvariant())
            {
                case "help": Console.WriteLine(Help); return true;
                case "polyline": case "closed": case "box": case "mesh": Add(words[0].ToLowerInvariant(), args); return true;
                case "mapping": SetMapping(args); return true;
                case "list": List(); return true;
                case "layers": Layers(); return true;
                case "addlayer": Console.WriteLine(args.Length == 1 && doc.Layers.Add(args[0], Color.Black) >= 0 ? $"Added layer {args[0]}." : "addlayer needs a new layer name."); return true;
                case "hide": case "show": case "lock": case "unlock": case "current": SetLayer(words[0].ToLowerInvariant(), args); return true;
                case "undo": Console.WriteLine(doc.Undo() is string undone ? $"Undone: {undone}" : "Nothing to undo."); return true;
                case "view": View(); return true;
                default: return false;
            }
        }

        void Added(Guid id)
        {
            if (id == Guid.Empty) Console.WriteLine("Nothing added (invalid geometry).");
            else Console.WriteLine($"Added object {doc.Objects.Count()} ({id}).");
        }

        /// <summary>Reads the object as the model file reads its lines (RhinoDoc.ReadObject), with an
        /// optional name=N, and adds it on the current layer.</summary>
        void Add(string kind, string[] args)
        {
            var name = args.FirstOrDefault(a => a.StartsWith("name=", StringComparison.OrdinalIgnoreCase));
            var geometry = RhinoDoc.ReadObject(kind, args.Where(a => a != name).ToArray());
            if (geometry == null)
            {
                Console.WriteLine($"{kind}: points or faces not understood; see help.");
                return;
            }
            Added(doc.Objects.Add(geometry, new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex, Name = name?.Substring(5) }));
        }

        void SetMapping(string[] args)
        {
            var objects = doc.Objects.ToList();
            if (args.Length != 2 || !int.TryParse(args[0], out var n) || n < 1 || n > objects.Count
                || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var size))
            {
                Console.WriteLine("mapping needs an object number and a size.");
                return;
            }
            var side = new Interval(0, size);
            doc.Objects.ModifyTextureMapping(objects[n - 1], 1, TextureMapping.CreateBoxMapping(Plane.WorldXY, side, side, side, true));
            Console.WriteLine($"Mapping set on object {n}.");
        }

        static string Points(IEnumerable<Point3d> points) => string.Join(" ", points.Select(p => p.ToString()));

        void List()
        {
            var number = 0;
            foreach (var o in doc.Objects)
            {
                number++;
                var layer = doc.Layers[o.Attributes.LayerIndex].Name;
                var name = string.IsNullOrEmpty(o.Attributes.Name) ? "" : $" name \"{o.Attributes.Name}\"";
                var hidden = o.IsHidden ? " hidden" : "";
                var material = o.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject && o.Attributes.MaterialIndex >= 0
                    ? $" material \"{doc.Materials[o.Attributes.MaterialIndex].Name}\"" : "";
                var mappings = string.Concat(o.GetTextureChannels().Select(c => $" mapping{c} {o.GetTextureMapping(c)}"));
                Console.WriteLine($"{number} {o.Id.ToString().Substring(0, 8)} {Describe(o.Geometry)} | layer {layer}{name}{hidden}{material}{mappings}");
            }
            if (number == 0) Console.WriteLine("No objects.");
        }

        static string Describe(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Curve curve:
                    var kind = curve is NurbsCurve ? "nurbs curve" : "polyline";
                    return $"{(curve.IsClosed ? "closed " : "")}{kind}: {Points(curve.PointList)}";
                case Brep brep:
                    return $"brep, {brep.Faces.Count} face(s): " + string.Join("; ", brep.Faces.Select((f, i) => $"face{i} {Points(f.Outline)}"));
                case Mesh mesh:
                    var vertices = Enumerable.Range(0, mesh.Vertices.Count).Select(i => new Point3d(mesh.Vertices[i]));
                    var faces = Enumerable.Range(0, mesh.Faces.Count).Select(i => string.Join(",", mesh.Faces[i].Corners));
                    return $"mesh, {mesh.Vertices.Count} vertices: {Points(vertices)} / faces: {string.Join(" ", faces)}";
                case Extrusion extrusion:
                    return $"extrusion{(extrusion.IsCapped ? " (capped)" : "")} of {Points(extrusion.Profile)} along {extrusion.Path}";
                default:
                    return geometry.GetType().Name;
            }
        }

        void Layers()
        {
            foreach (var layer in doc.Layers)
            {
                var count = doc.Objects.Count(o => o.Attributes.LayerIndex == layer.Index);
                var current = layer.Index == doc.Layers.CurrentLayerIndex ? "*" : " ";
                var state = (layer.IsVisible ? "" : "; hidden") + (layer.IsLocked ? "; locked" : "");
                Console.WriteLine($"{current}{layer.Index} {layer.Name} (colour {layer.Color.A},{layer.Color.R},{layer.Color.G},{layer.Color.B}; {count} object(s){state})");
            }
        }

        void SetLayer(string change, string[] args)
        {
            var layer = args.Length == 1 ? doc.Layers.FindName(args[0]) : null;
            if (layer == null)
            {
                Console.WriteLine($"{change} needs the name of a layer.");
                return;
            }
            if (change == "current")
            {
                doc.Layers.SetCurrentLayerIndex(layer.Index, false);
                return;
            }
            var settings = layer.Copy();
            if (change == "hide" || change == "show") settings.IsVisible = change == "show";
            else settings.IsLocked = change == "lock";
            doc.Layers.Modify(settings, layer.Index, false);
        }

        void View()
        {
            var vp = doc.Views.ActiveView.ActiveViewport;
            var d = vp.CameraDirection;
            d.Unitize();
            Console.WriteLine($"{vp.Name}: {(vp.IsParallelProjection ? "parallel" : "perspective, lens " + vp.Camera35mmLensLength.ToString(CultureInfo.InvariantCulture))}; " +
                $"camera {vp.CameraLocation} target {vp.CameraTarget} direction {d} up {vp.CameraUp}");
        }
    }
}
