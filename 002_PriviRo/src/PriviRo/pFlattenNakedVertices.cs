/*
 * Runs a selection loop that, for each chosen mesh, moves every vertex flagged as naked onto the
 * plane best fitted to those vertices and replaces the document object with the result. Each pass
 * records the before and after meshes as one batch on a local undo stack. The Undo and Redo
 * options move batches between the two stacks and swap the meshes to match. The history lives only
 * for this run, and pressing Enter with nothing selected ends the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PriviRo
{
    /// <summary>
    /// Flattens the naked vertices of meshes onto their best-fit plane
    /// </summary>
    public class pFlattenNakedVertices : Command
    {
        public pFlattenNakedVertices()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static pFlattenNakedVertices Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pFlattenNakedVertices";


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Each entry is one pass: all meshes changed by a single selection.
            var undoStack = new Stack<List<MeshPair>>();
            var redoStack = new Stack<List<MeshPair>>();

            while (true)
            {
                var getMeshes = new GetObject();
                getMeshes.SetCommandPrompt("Select meshes to flatten");
                getMeshes.GeometryFilter = ObjectType.Mesh;
                getMeshes.AcceptNothing(true);
                var undoOption = getMeshes.AddOption("Undo");
                var redoOption = getMeshes.AddOption("Redo");

                var result = getMeshes.GetMultiple(1, 0);
                if (result == GetResult.Option)
                {
                    if (getMeshes.OptionIndex() == undoOption)
                        Undo(doc, undoStack, redoStack);
                    else if (getMeshes.OptionIndex() == redoOption)
                        Redo(doc, undoStack, redoStack);
                    // After an option the loop prompts again without changing any mesh itself.
                    continue;
                }

                // Enter with no selection ends the loop successfully; Escape and other results
                // leave through the next check.
                if (result == GetResult.Nothing)
                    return Result.Success;

                if (result != GetResult.Object)
                    return getMeshes.CommandResult();

                var pairs = new List<MeshPair>();
                for (var i = 0; i < getMeshes.ObjectCount; i++)
                {
                    var objRef = getMeshes.Object(i);
                    var mesh = objRef.Mesh();
                    if (mesh == null)
                        continue;

                    // Changes go into a copy; the document mesh is only swapped out through
                    // Replace.
                    var flattened = mesh.DuplicateMesh();
                    // One flag per vertex; the indices of the true flags are the vertices to
                    // flatten.
                    var nakedStatus = flattened.GetNakedEdgePointStatus();
                    if (nakedStatus == null)
                        continue;

                    var nakedVertices = Enumerable.Range(0, nakedStatus.Length)
                        .Where(v => nakedStatus[v])
                        .ToList();

                    // Meshes without naked vertices, or whose naked vertices fit no plane, are
                    // left as they are.
                    if (!FlattenNaked(flattened, nakedVertices))
                        continue;

                    // A separate copy of the unchanged mesh is kept so Undo can put it back.
                    var before = mesh.DuplicateMesh();
                    if (doc.Objects.Replace(objRef.ObjectId, flattened))
                        pairs.Add(new MeshPair(objRef.ObjectId, before, flattened));
                }

                // Only a non-empty pass becomes undoable, and any new pass discards the redo
                // history.
                if (pairs.Count > 0)
                {
                    undoStack.Push(pairs);
                    redoStack.Clear();
                }

                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Restores the before meshes of the most recent pass and moves that pass to the redo
        /// stack; Redo mirrors this with the after meshes.
        /// </summary>
        private void Undo(RhinoDoc doc, Stack<List<MeshPair>> undoStack, Stack<List<MeshPair>> redoStack)
        {
            if (undoStack.Count == 0)
            {
                RhinoApp.WriteLine("Nothing to undo");
                return;
            }

            var pairs = undoStack.Pop();
            foreach (var pair in pairs)
                doc.Objects.Replace(pair.Id, pair.FirstMesh);

            redoStack.Push(pairs);
            doc.Views.Redraw();
        }

        private void Redo(RhinoDoc doc, Stack<List<MeshPair>> undoStack, Stack<List<MeshPair>> redoStack)
        {
            if (redoStack.Count == 0)
            {
                RhinoApp.WriteLine("Nothing to redo");
                return;
            }

            var pairs = redoStack.Pop();
            foreach (var pair in pairs)
                doc.Objects.Replace(pair.Id, pair.SecondMesh);

            undoStack.Push(pairs);
            doc.Views.Redraw();
        }

        private bool FlattenNaked(Mesh mesh, List<int> nakedVertices)
        {
            // No naked vertices means there is nothing to move, reported as false so the mesh is
            // skipped.
            if (nakedVertices.Count == 0)
                return false;

            var points = nakedVertices
                .Select(v => new Point3d(mesh.Vertices[v]))
                .ToList();

            if (!ProjectToFitPlane(points, out var flatPoints))
                return false;

            // flatPoints has one entry per naked vertex in the same order, so index i maps back to
            // nakedVertices[i].
            for (var i = 0; i < nakedVertices.Count; i++)
                mesh.Vertices.SetVertex(nakedVertices[i], flatPoints[i]);

            // Normals are recomputed because moved vertices change the face orientations.
            mesh.Normals.ComputeNormals();
            return mesh.IsValid;
        }

        /// <summary>
        /// FirstMesh is the mesh before flattening and SecondMesh the one after, both for the
        /// object Id.
        /// </summary>
        private class MeshPair
        {
            public MeshPair(Guid id, Mesh firstMesh, Mesh secondMesh)
            {
                Id = id;
                FirstMesh = firstMesh;
                SecondMesh = secondMesh;
            }

            public Guid Id { get; }

            public Mesh FirstMesh { get; }

            public Mesh SecondMesh { get; }
        }
        /// <summary>
        /// Fits the plane only to valid points and needs at least three, but projects every input
        /// point, so the output keeps the input's length and order. Example: four boundary points
        /// at heights 0, 0.1, -0.1 and 0 around a square fit a plane near z = 0, and each point
        /// moves to its closest point on it.
        /// </summary>
        private static bool ProjectToFitPlane(IList<Point3d> points, out Point3d[] projectedPoints)
        {
            var validPoints = points.Where(p => p.IsValid).ToList();

            if (validPoints.Count < 3
                || Plane.FitPlaneToPoints(validPoints, out var plane) != PlaneFitResult.Success)
            {
                projectedPoints = null;
                return false;
            }

            projectedPoints = points.Select(p => plane.ClosestPoint(p)).ToArray();
            return true;
        }
    }
}
