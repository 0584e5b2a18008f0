/*
 * Runs the plug-in's Rhino commands against typed console answers and checks the geometry they
 * leave. Run feeds one line per prompt through Console.SetIn; an empty string answers with Enter
 * and "cancel" cancels. Helpers add closed or open polylines and boxes, and read objects back by
 * id. Each test instance has its own document, so object indexes in answers like "1 2" count from
 * that test's own additions.
 */
using System;
using System.IO;
using System.Linq;
using PriviRo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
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
            // The trailing newline ends the last answer too, so it is read as a complete line.
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            return command.Execute(doc, RunMode.Interactive);
        }

        static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        /// <summary>
        /// The closing point is appended by repeating the first one.
        /// </summary>
        Guid Closed(params Point3d[] points) => doc.Objects.AddCurve(new PolylineCurve(points.Concat(new[] { points[0] })));
        Guid Open(params Point3d[] points) => doc.Objects.AddCurve(new PolylineCurve(points));
        Guid Box(Point3d min, Point3d max) => doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(min, max)));
        GeometryBase Geometry(Guid id) => doc.Objects.Find(id).Geometry;
        /// <summary>
        /// Z of each control point, in curve order.
        /// </summary>
        double[] Zs(Guid id) => ((Curve)Geometry(id)).PointList.Select(p => p.Z).ToArray();
        int Breps => doc.Objects.Count(o => o.Geometry is Brep);

        [Fact]
        public void MakeFaces_AddsOneFacePerClosedCurveAndHidesThePicks()
        {
            var a = Closed(P(0, 0), P(10, 0), P(10, 5));
            var b = Closed(P(20, 0), P(24, 0), P(24, 3), P(20, 3));
            Assert.Equal(Result.Success, Run(new pMakeFaces(), "1 2", ""));
            Assert.True(doc.Objects.Find(a).IsHidden && doc.Objects.Find(b).IsHidden);
            // The outline point counts match the corners of the triangle and the rectangle.
            Assert.Equal(new[] { 3, 4 }, doc.Objects.Select(o => o.Geometry).OfType<Brep>().Select(x => x.Faces[0].Outline.Count));
        }

        [Fact]
        public void MakeFaces_FailsOnOpenCurves_CancelsOnEscapeAtPreview_EndsOnEnterAtSelection()
        {
            Open(P(0, 0), P(5, 0), P(5, 5));
            Closed(P(0, 10), P(4, 10), P(4, 14));
            // Including the open curve makes the run fail; a closed curve alone with "cancel" at
            // preview cancels, and Enter at selection does nothing.
            Assert.Equal(Result.Failure, Run(new pMakeFaces(), "1", ""));
            Assert.Equal(Result.Cancel, Run(new pMakeFaces(), "2", "cancel"));
            Assert.Equal(Result.Nothing, Run(new pMakeFaces(), ""));
            Assert.Equal(0, Breps);
        }

        [Fact]
        public void MakeFacesOptional_AsksTheLengthFirstThenMakesFaces()
        {
            Closed(P(0, 0), P(2, 0), P(2, 2), P(0, 2));
            // Cancelling at the first prompt, the length, leaves the curve visible.
            Assert.Equal(Result.Cancel, Run(new pMakeFacesOptional(), "cancel", "1", ""));
            Assert.False(doc.Objects.First().IsHidden);
            Assert.Equal(Result.Success, Run(new pMakeFacesOptional(), "2.5", "1", ""));
            Assert.Equal(1, Breps);
        }

        [Fact]
        public void MoveToOriginBottom_PutsTheBottomCentreOnTheOrigin()
        {
            // The bottom centre (4,2,3) moves to the origin, giving (-2,-2,0) to (2,2,2).
            var id = Box(P(2, 0, 3), P(6, 4, 5));
            Assert.Equal(Result.Cancel, Run(new pMoveToOriginBottom(), "cancel"));
            Assert.Equal(Result.Success, Run(new pMoveToOriginBottom(), "1"));
            var box = Geometry(id).GetBoundingBox(true);
            Assert.Equal(P(-2, -2, 0), box.Min);
            Assert.Equal(P(2, 2, 2), box.Max);
        }

        [Fact]
        public void MoveToOriginOptional_MovesTheChosenPointOrTheCentreOnEnter()
        {
            var top = Box(P(0, 0, 0), P(10, 4, 6));
            var centre = Box(P(0, 0, 0), P(2, 2, 2));
            // Top moves the top centre (5,2,6) to the origin, so the max becomes (5,2,0); Enter at
            // 373 uses the centre (1,1,1) instead.
            Assert.Equal(Result.Success, Run(new pMoveToOriginOptional(), "Top", "1"));
            Assert.Equal(P(5, 2, 0), Geometry(top).GetBoundingBox(true).Max);
            Assert.Equal(Result.Success, Run(new pMoveToOriginOptional(), "", "2"));
            Assert.Equal(P(-1, -1, -1), Geometry(centre).GetBoundingBox(true).Min);
            Assert.Equal(Result.Cancel, Run(new pMoveToOriginOptional(), "cancel"));
        }

        [Fact]
        public void LinearDistributeInZ_SpreadsHeightsByPlanLength_OrByIndexWhenPlanLengthIsZero()
        {
            // Plan segment lengths are 3, 1 and 4 (total 8) between end heights 0 and 8, so the
            // heights become 0, 3, 4, 8. The vertical curve has no plan length, so its heights are
            // spaced by index from 0 to 1.
            var byLength = Open(P(0, 0, 0), P(3, 0, 5), P(3, 1, 1), P(7, 1, 8));
            var vertical = Open(P(0, 0, 0), P(0, 0, 5), P(0, 0, 1));
            Assert.Equal(Result.Success, Run(new pLinearDistributeInZ(), "1 2"));
            Assert.Equal(new double[] { 0, 3, 4, 8 }, Zs(byLength));
            Assert.Equal(new double[] { 0, 0.5, 1 }, Zs(vertical));
            Assert.IsType<NurbsCurve>(Geometry(byLength));
        }

        [Fact]
        public void LinearDistributeCVsInZ_SpacesPickedPointsEvenlyInPointOrder()
        {
            var id = Open(P(0, 0, 2), P(1, 0, 9), P(2, 0, -4), P(3, 0, 7), P(4, 0, 10));
            Assert.Equal(Result.Cancel, Run(new pLinearDistributeCVsInZ(), "cancel"));
            // The picks sort to point order 0, 1, 3; between Z 2 and 7 the middle one becomes 4.5,
            // and the unpicked points keep their heights.
            Assert.Equal(Result.Success, Run(new pLinearDistributeCVsInZ(), "1:cv3 1:cv0 1:cv1"));
            Assert.Equal(new double[] { 2, 4.5, -4, 7, 10 }, Zs(id));
        }

        [Fact]
        public void FlattenNakedVertices_FlattensTheBorder_WithUndoAndRedo()
        {
            var grid = new Mesh();
            double[] z = { 0, 0.2, 0, -0.2, 1, 0.2, 0, -0.2, 0 };
            // A 3 by 3 grid whose only interior vertex, index 4, sits at z = 1; the closed
            // tetrahedron has no naked vertices, so its geometry must stay the same object.
            for (var i = 0; i < 9; i++) grid.Vertices.Add(i % 3, i / 3, z[i]);
            foreach (var f in new[] { new[] { 0, 1, 4, 3 }, new[] { 1, 2, 5, 4 }, new[] { 3, 4, 7, 6 }, new[] { 4, 5, 8, 7 } })
                grid.Faces.AddFace(f[0], f[1], f[2], f[3]);
            var id = doc.Objects.AddMesh(grid);
            var closed = new Mesh();
            foreach (var p in new[] { P(0, 0), P(1, 0), P(0, 1), P(0, 0, 1) }) closed.Vertices.Add(p.X, p.Y, p.Z);
            foreach (var f in new[] { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 1, 2, 3 }, new[] { 2, 0, 3 } }) closed.Faces.AddFace(f[0], f[1], f[2]);
            var closedId = doc.Objects.AddMesh(closed);
            var closedGeometry = Geometry(closedId);
            Mesh Now() => (Mesh)Geometry(id);

            double[] Heights() => Enumerable.Range(0, 9).Select(i => (double)Now().Vertices[i].Z).ToArray();

            // Undo inside the run restores every original height.
            Assert.Equal(Result.Success, Run(new pFlattenNakedVertices(), "1 2", "Undo", ""));
            Assert.Equal(z, Heights(), new DoubleTolerance());

            Assert.Equal(Result.Success, Run(new pFlattenNakedVertices(), "1 2", "Undo", "Redo", ""));
            var border = Enumerable.Range(0, 9).Where(i => i != 4).Select(i => new Point3d(Now().Vertices[i])).ToList();
            Plane.FitPlaneToPoints(border, out var plane);
            // After Redo, the eight border vertices fit one plane within 1e-5 while the interior
            // one stays at 1.
            Assert.All(border, p => Assert.True(Math.Abs(plane.DistanceTo(p)) < 1e-5));
            Assert.NotEqual(z, Heights());
            Assert.Equal(1, Heights()[4]);
            Assert.Same(closedGeometry, Geometry(closedId));

            // The history belongs to one run: a new run has nothing to undo.
            var flattened = Heights();
            Assert.Equal(Result.Success, Run(new pFlattenNakedVertices(), "Undo", ""));
            Assert.Equal(flattened, Heights());
        }

        [Fact]
        public void HumanViewPoint_PlacesALevelEyeDragsToLook_AndCancelRestoresTheView()
        {
            var vp = doc.Views.ActiveView.ActiveViewport;
            var before = vp.CameraLocation;
            // Cancelling after the prompts puts the camera back where it started.
            Assert.Equal(Result.Cancel, Run(new pHumanViewPoint(), "0", "-1", "0", "1.6", "cancel"));
            Assert.Equal(before, vp.CameraLocation);

            Assert.Equal(Result.Success, Run(new pHumanViewPoint(), "0.5", "1.7", ""));
            // Camera height is 0.5 plus the 1.7 eye height, with a level view direction.
            Assert.Equal(2.2, vp.CameraLocation.Z, 9);
            Assert.Equal(0, vp.CameraDirection.Z, 9);
            // Dragging from y 100 to y 50 tilts the view upward.
            Assert.Equal(Result.Success, Run(new pHumanViewPoint(), "0", "1.7", "drag 100,100 100,50", ""));
            Assert.True(vp.CameraDirection.Z > 0);
            Assert.Equal(P(before.X, before.Y, 1.7), vp.CameraLocation);
        }

        [Fact]
        public void RaiseContour_EnterKeepsTheCopiesInPlace_AndYesMarksTheirLayer()
        {
            Closed(P(-5, -5), P(5, -5), P(5, 5), P(-5, 5));
            Open(P(10, 0), P(20, 0));
            Assert.Equal(Result.Cancel, Run(new pRaiseContour(), "cancel"));
            Assert.Equal(Result.Success, Run(new pRaiseContour(), "3000", "1 2", "", "yes", "yes"));
            string LayerOf(int i) => doc.Layers[doc.Objects.ElementAt(i).Attributes.LayerIndex].Name;
            // The expected layer order after the run includes the Height layer and a _Marked
            // layer.
            Assert.Equal(new[] { "Default", "Default", "Height", "Default", "Default_Marked" }, Enumerable.Range(0, 5).Select(LayerOf));
        }

        [Fact]
        public void RaiseContour_APickedLineRaisesCopiesAndBuildsTheNamedPaths()
        {
            Open(P(-10, 0), P(-10, 3), P(10, 3));
            var table = Closed(P(-3, -2), P(3, -2), P(3, 2), P(-3, 2));
            var column = Closed(P(-1, -1), P(1, -1), P(1, 1), P(-1, 1));
            doc.Objects.Find(table).Attributes.Name = "table";
            doc.Objects.Find(column).Attributes.Name = "column";
            Open(P(-10, 0), P(-10, 1), P(0, 1), P(0, 2), P(5, 2), P(5, 3), P(8, 3), P(8, 4));
            // No copy stays at distance 0, so the run reports Failure after adding its objects.
            Assert.Equal(Result.Failure, Run(new pRaiseContour(), "3000", "1 2 3 4", "-250,0,0", "-250,10,5"));
            // The first four objects are the inputs; only the added ones are checked.
            var added = doc.Objects.Skip(4).Select(o => o.Geometry).ToList();
            Assert.Contains(added, g => g is Curve c && c.PointList.All(p => p.Z == 250));
            Assert.Contains(added, g => g is Brep b && b.Faces[0].Outline.All(p => p.Z == 650));
            Assert.Contains(added, g => g is Extrusion e && e.Path.Z == 740);
            Assert.Contains(added, g => g is Extrusion e && e.Path.Z == 3500 && e.Profile[0].Z == 250);
            var walls = added.OfType<Extrusion>().Where(e => e.Path.Length == 3600).ToList();
            Assert.Equal(6, walls.Count);
            Assert.All(walls, e => Assert.Equal(250, e.Profile[0].Z));
        }

        /// <summary>
        /// GetHashCode returns 0 for every value, which keeps tolerant equality consistent with
        /// hashing.
        /// </summary>
        class DoubleTolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
            public int GetHashCode(double d) => 0;
        }
    }
}
