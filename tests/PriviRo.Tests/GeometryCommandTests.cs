using System;
using System.IO;
using System.Linq;
using PriviRo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace PriviRo.Tests
{
    /// <summary>Runs the plug-in's geometry commands in a stand-in document with typed answers.</summary>
    [Collection("RhinoDoc")]
    public class GeometryCommandTests
    {
        readonly RhinoDoc doc = new RhinoDoc();

        Result Run(Command command, params string[] lines)
        {
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            return command.Execute(doc, RunMode.Interactive);
        }

        Guid Closed(params Point3d[] points) => doc.Objects.AddCurve(new PolylineCurve(points.Concat(new[] { points[0] })));

        [Fact]
        public void MakeFaces_AddsOneFacePerClosedCurveAndHidesThePicks()
        {
            var id = Closed(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0));
            Assert.Equal(Result.Success, Run(new pMakeFaces(), "1", ""));
            Assert.True(doc.Objects.Find(id).IsHidden);
            var brep = Assert.IsType<Brep>(doc.Objects.Last().Geometry);
            Assert.Equal(1, brep.Faces.Count);
        }
    }
}
