// Stand-in for the CAD host's file import (RhinoDoc.Import) and model units (RhinoDoc.ModelUnitSystem).
// The stand-in's own model file is plain text, one object per line in the host example's command
// syntax: "polyline x,y,z x,y,z ...", "closed x,y,z ...", "box x0,y0,z0 x1,y1,z1",
// "mesh x,y,z ... / a,b,c[,d] ..."; blank lines and lines starting with # are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace Rhino
{
    public partial class RhinoDoc
    {
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        /// <summary>Adds the file's objects on the current layer. False (and nothing added) when the
        /// file is missing or a line cannot be read.</summary>
        public bool Import(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            var geometry = new List<GeometryBase>();
            foreach (var raw in File.ReadAllLines(filePath))
            {
                var words = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                var item = ReadObject(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
                if (item == null) return false;
                geometry.Add(item);
            }
            foreach (var item in geometry)
                Objects.Add(item, null);
            return true;
        }

        /// <summary>One object in the model file's form (also the host's add commands); null when the
        /// points or faces do not fit the kind.</summary>
        internal static GeometryBase ReadObject(string kind, string[] args)
        {
            var slash = Array.IndexOf(args, "/");
            var points = new List<Point3d>();
            foreach (var word in slash < 0 ? args : args.Take(slash).ToArray())
            {
                if (!Point3d.TryParse(word, out var p)) return null;
                points.Add(p);
            }
            switch (kind)
            {
                case "polyline" when points.Count >= 2:
                    return new PolylineCurve(points);
                case "closed" when points.Count >= 3:
                    return new PolylineCurve(points[0] == points[points.Count - 1] ? points : points.Concat(new[] { points[0] }));
                case "box" when points.Count == 2:
                    return Brep.CreateFromBox(new BoundingBox(points));
                case "mesh" when slash > 0:
                    var mesh = new Mesh();
                    foreach (var v in points) mesh.Vertices.Add(v.X, v.Y, v.Z);
                    foreach (var face in args.Skip(slash + 1))
                    {
                        var idx = face.Split(',').Select(s => int.TryParse(s, out var i) ? i : -1).ToArray();
                        if (idx.Length == 3) mesh.Faces.AddFace(idx[0], idx[1], idx[2]);
                        else if (idx.Length == 4) mesh.Faces.AddFace(idx[0], idx[1], idx[2], idx[3]);
                        else return null;
                    }
                    mesh.Normals.ComputeNormals();
                    return mesh;
                default:
                    return null;
            }
        }
    }
}
