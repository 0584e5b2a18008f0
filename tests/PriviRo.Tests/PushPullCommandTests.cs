/*
 * Runs the mesh and brep push-pull commands against a document holding a 10x10x5 box and one
 * four-corner mesh face whose third corner is lifted to z=2. Each run's prompts are answered from
 * standard input, and the results are read back from the document by object id.
 */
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
    /// <summary>Push-pull commands in a stand-in document, parameters typed as command-line options.</summary>
    [Collection("RhinoDoc")]
    public class PushPullCommandTests
    {
        readonly RhinoDoc doc = new RhinoDoc();
        readonly Guid box, mesh;

        public PushPullCommandTests()
        {
            PMeshPushPullBug.DebugEnabled = true;
            box = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 5))));
            var m = new Mesh();
            m.Vertices.Add(0, 0, 0);
            m.Vertices.Add(10, 0, 0);
            m.Vertices.Add(10, 10, 2);
            m.Vertices.Add(0, 10, 0);
            m.Faces.AddFace(0, 1, 2, 3);
            mesh = doc.Objects.AddMesh(m);
        }

        /// <summary>
        /// Each string answers one prompt in order; an empty string is a bare Enter.
        /// </summary>
        Result Run(Command command, params string[] lines)
        {
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            return command.Execute(doc, RunMode.Interactive);
        }

        /// <summary>
        /// Looked up again on every access, so reads after a command see the document's current
        /// geometry.
        /// </summary>
        Mesh MeshNow => (Mesh)doc.Objects.Find(mesh).Geometry;
        Point3d[] Corners => Enumerable.Range(0, 4).Select(i => new Point3d(MeshNow.Vertices[i])).ToArray();
        /// <summary>
        /// All face outlines are joined into one string to compare the box before and after.
        /// </summary>
        string BoxNow => string.Join(";", ((Brep)doc.Objects.Find(box).Geometry).Faces.SelectMany(f => f.Outline));

        [Fact]
        public void OffsetPushPull_FlattensThePickedMeshFaceAndRaisesItByTheHeight_BottomReversesAndLowersIt()
        {
            // "2:face0" picks face 0 of the second object, the mesh. The corners average 0.5 in z,
            // so raising by 2 gives 2.5. A zero triple product means the four corners are now
            // coplanar.
            Assert.Equal(Result.Success, Run(new pOffsetPushPull(), "Top", "Height=2", "", "2:face0"));
            var c = Corners;
            Assert.Equal(0.5 + 2, c.Average(p => p.Z), 3);
            Assert.Equal(0, (c[2] - c[0]) * Vector3d.CrossProduct(c[1] - c[0], c[3] - c[0]), 2);
            Assert.Equal(1, MeshNow.Faces[0].B);

            // No height is typed here, yet the face drops by 2 and its vertex order reverses, with
            // B going from 1 to 3.
            Assert.Equal(Result.Success, Run(new pOffsetPushPull(), "Bottom", "", "2:face0"));
            Assert.Equal(2.5 - 2, Corners.Average(p => p.Z), 3);
            Assert.Equal(3, MeshNow.Faces[0].B);
        }

        [Fact]
        public void OffsetPushPull_WholeObjectCancels_CancelledParametersFail_DocumentUnchanged()
        {
            var before = Corners;
            // Enter followed by picking object 2 without a face cancels; typing cancel at the
            // first prompt fails.
            Assert.Equal(Result.Cancel, Run(new pOffsetPushPull(), "", "2"));
            Assert.Equal(Result.Failure, Run(new pOffsetPushPull(), "cancel"));
            Assert.Equal(before, Corners);
        }

        [Fact]
        public void OffsetPushPullMul_EditsEachPickedFace_AFailedBrepStepLeavesTheBoxAsItWas()
        {
            var boxBefore = BoxNow;
            Assert.Equal(Result.Success, Run(new pOffsetPushPullMul(), "Top", "Height=1", "", "1:face1 2:face0"));
            Assert.Equal(0.5 + 1, Corners.Average(p => p.Z), 3);
            // Face 1 of the box is picked too, yet its outlines are unchanged while the run still
            // succeeds.
            Assert.Equal(boxBefore, BoxNow);
            Assert.Equal(Result.Cancel, Run(new pOffsetPushPullMul(), "", ""));
        }
    }
}
