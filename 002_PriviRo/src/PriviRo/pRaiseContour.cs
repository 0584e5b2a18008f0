/*
 * Implements a Rhino command that raises selected curves and builds solids from them. RunCommand
 * asks for a height, kept in the static _lastHeight so it becomes the default next time, and then
 * for curves. Operate asks for a reference line with PickZ, and Process turns each curve into a
 * raise distance based on where it crosses the world YZ plane. AddObjects uses those distances and
 * the height to add raised copies, wall extrusions, table geometry or plain extrusions, mostly on
 * a "Height" layer it makes current. SetupLayers then walks every named layer, asking whether to
 * add marked duplicates or to delete the layer. A cancelled or failed prompt ends the command with
 * that prompt's result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PriviRo
{
    public class pRaiseContour : Command
    {
        /// <summary>
        /// Returned by EnglishName, so this is the name the command is known by in Rhino.
        /// </summary>
        private const string kDefaultCommandName = "CS-Raise Contour";
        /// <summary>
        /// One curve's planned raise. Distance is the upward offset, or −147 when Process got no
        /// intersection result with the YZ plane.
        /// </summary>
        private sealed class ContourSegment
        {
            public ContourSegment(Guid objectId, double distance, Curve curveGeometry)
            {
                ObjectId = objectId;
                Distance = distance;
                CurveGeometry = curveGeometry;
            }

            public Guid ObjectId { get; }
            public double Distance { get; }
            public Curve CurveGeometry { get; }
        }

        /// <summary>
        /// A copy made by ContourSession. Index is the position of its source id in the session's
        /// de-duplicated enumeration, counting ids that were skipped.
        /// </summary>
        private sealed class ContourCurve
        {
            public ContourCurve(Guid objectId, Curve curveGeometry, int index)
            {
                ObjectId = objectId;
                CurveGeometry = curveGeometry;
                Index = index;
            }

            public Guid ObjectId { get; }
            public Curve CurveGeometry { get; }
            public int Index { get; }
        }

        /// <summary>
        /// Pairs added copies with their hidden originals. Begin makes the copies and Restore
        /// deletes them again.
        /// </summary>
        private sealed class ContourSession : IDisposable
        {
            private readonly List<ContourCurve> _copies;

            private ContourSession(List<ContourCurve> copies, IList<Guid> activeIds)
            {
                _copies = copies;
                // A null activeIds list leaves ObjectIds null.
                ObjectIds = activeIds?.ToList();
            }

            public IReadOnlyList<Guid> ObjectIds { get; }

            public static ContourSession Begin(RhinoDoc doc, IEnumerable<Guid> ids, IList<Guid> activeIds)
            {
                var copies = new List<ContourCurve>();
                // The set removes duplicate ids, so each curve is copied once. The set's
                // enumeration order, not the input order, decides the indices.
                var idSet = new HashSet<Guid>(ids);
                int index = 0;
                foreach (var id in idSet)
                {
                    var rhinoObj = doc.Objects.Find(id);
                    if (rhinoObj == null)
                    {
                        // Skipped ids still advance the index, so each index keeps matching a
                        // position in the set.
                        index++;
                        continue;
                    }
                    var curve = rhinoObj.Geometry as Curve;
                    if (curve == null)
                    {
                        index++;
                        continue;
                    }
                    var attributes = rhinoObj.Attributes.Duplicate();
                    // The copy reuses the original's attributes, so it lands on the same layer.
                    // When Add returns Guid.Empty, no record is kept.
                    var newId = doc.Objects.Add(curve, attributes);
                    if (newId != Guid.Empty)
                        copies.Add(new ContourCurve(newId, curve, index));
                    // The original is hidden whether or not its copy was added.
                    doc.Objects.Hide(rhinoObj, true);
                    index++;
                }

                return new ContourSession(copies, activeIds);
            }

            public void Restore(RhinoDoc doc)
            {
                foreach (var copy in _copies)
                {
                    // Only the copies are deleted here; the originals stay hidden.
                    doc.Objects.Delete(copy.ObjectId, true);
                }
            }

            public void Dispose()
            {
            }
        }
        /// <summary>
        /// Static, so the last entered height survives between runs and is offered as the default
        /// next time.
        /// </summary>
        private static double _lastHeight;
        /// <summary>
        /// True only after GetHeight has accepted a number.
        /// </summary>
        private static bool _heightAccepted;

        public pRaiseContour()
        {
            // Instance refers to the most recently constructed command object.
            Instance = this;
        }

        public static pRaiseContour Instance { get; private set; }

        public override string EnglishName
        {
            get { return kDefaultCommandName; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Passing the statics by reference lets GetHeight update them in place.
            Result heightResult = GetHeight(ref _lastHeight, ref _heightAccepted);
            if (heightResult != Result.Success) return heightResult;

            // The filter limits picks to curves, and false means the user cannot finish with
            // nothing selected.
            var rc = RhinoGet.GetMultipleObjects("Select objects to raise", false,
              Rhino.DocObjects.ObjectType.Curve,
              out Rhino.DocObjects.ObjRef[] objref);

            if (rc != Result.Success)
                return rc;
            if (objref == null || objref.Length < 1)
                return Rhino.Commands.Result.Failure;

            return Operate(doc, new List<Rhino.DocObjects.ObjRef>(objref));
        }

        private Result GetHeight(ref double lastHeight, ref bool successfulRun)
        {
            // Reset first, so a cancelled prompt leaves the flag false.
            successfulRun = false;
            // lastHeight is both the default shown to the user and the place the entered value is
            // written.
            var result = RhinoGet.GetNumber("Height of the raising", true, ref lastHeight);
            if (result != Result.Success) { return result; }
            successfulRun = true;
            return Result.Success;
        }

        private Result Operate(RhinoDoc doc, List<Rhino.DocObjects.ObjRef> sources)
        {
            // A lazy projection. It is enumerated again by Process and by ToList below, each time
            // reading the source references.
            var ids = sources.Select(x => x.ObjectId);
            // Passing false means PickZ never takes its vertical-snap branch, so the picked line
            // is used as it is.
            var pickResult = PickZ(doc, false, out Rhino.Geometry.Line line, out bool usedShiftForVertical);
            if (pickResult != Result.Success) return pickResult;
            var curves = Process(doc, ids, line);
            // If every curve got a negative distance or was not a curve, the list is empty and the
            // command fails before anything is added.
            if (!curves.Any())
                return Result.Failure;
            // AddObjects returns only the ids of copies made for zero-distance curves. Failure
            // therefore also covers runs whose segments all have non-zero distance, even though
            // other objects were already added.
            var activeIds = AddObjects(doc, curves, _lastHeight);
            if (activeIds.Count == 0)
                return Rhino.Commands.Result.Failure;

            // Receives the original curve ids, not the new objects, and its result is not checked.
            SetupLayers(doc, ids.ToList());
            return Result.Success;
        }

        private List<ContourSegment> Process(RhinoDoc doc, IEnumerable<Guid> ids, Line axis)
        {
            var segments = new List<ContourSegment>();
            // Only the X of this midpoint matters below.
            var midpoint = (axis.From + axis.To) / 2;
            foreach (var item in ids)
            {
                var obj = doc.Objects.Find(item);
                // Objects whose geometry is not a curve are skipped.
                if (!(obj.Geometry is Rhino.Geometry.Curve curve)) continue;

                // WorldYZ is the plane X = 0, tested at Rhino's zero tolerance.
                var intersections = Intersection.CurvePlane(curve, Plane.WorldYZ, RhinoMath.ZeroTolerance);
                if (intersections == null)
                {
                    // −147 marks "no intersection result". AddObjects adds such curves unchanged
                    // on the Height layer and skips them in its second pass.
                    segments.Add(new ContourSegment(item, -147, curve));
                    continue;
                }
                // Every intersection point lies on X = 0, so hitX is 0 within tolerance. The
                // distance is in effect the negated midpoint X, the same for every crossing curve.
                // Example: a line from (−5, 0, 0) to (−5, 0, 3) gives distance 5, while a midpoint
                // X of 10 gives −10 and the curve is dropped.
                var hitX = intersections.Min(m => m.PointA.X);

                double distance = hitX - midpoint.X;
                if (distance < 0) continue;

                segments.Add(new ContourSegment(item, distance, curve));
            }


            return segments;
        }

        private Rhino.Commands.Result PickZ(RhinoDoc doc, bool useShiftVertical, out Rhino.Geometry.Line line, out bool usedShiftForVertical)
        {
            // Default line, kept when the first prompt ends with a Nothing result.
            line = new Rhino.Geometry.Line(new Rhino.Geometry.Point3d(0.0, 0.0, 0.0), new Rhino.Geometry.Point3d(0.0, 0.0, 3.0));
            usedShiftForVertical = false;
            // Repeats until a prompt returns. Any second-prompt result other than a point or a
            // number, cancel included, starts over at the first prompt.
            while (true)
            {
                var pickPoint = new Rhino.Input.Custom.GetPoint();
                pickPoint.SetCommandPrompt("Start point for vertical widen height(use SHIFT or type 0 for vertical)");
                var result = pickPoint.Get();
                if (result == Rhino.Input.GetResult.Nothing)
                {
                    usedShiftForVertical = true;
                    return Rhino.Commands.Result.Success;
                }

                // Cancel and other failures of the first prompt pass their command result back to
                // the caller.
                if (pickPoint.CommandResult() != Rhino.Commands.Result.Success) return pickPoint.CommandResult();

                var start = pickPoint.Point();
                var restPoint = new Rhino.Input.Custom.GetPoint();
                restPoint.SetCommandPrompt("Real height");
                restPoint.SetBasePoint(start, true);
                restPoint.DrawLineFromPoint(start, true);
                // Constrains the second point to the horizontal plane through start (normal along
                // −Z), so a picked point has the same Z as start.
                restPoint.Constrain(new Rhino.Geometry.Plane(start, new Rhino.Geometry.Vector3d(0.0, 0.0, -1.0)), false);
                result = restPoint.Get();
                if (result == Rhino.Input.GetResult.Point)
                {
                    line = new Rhino.Geometry.Line(start, restPoint.Point());
                    // Snapping happens only when requested and when start and end share X and Y.
                    // The new line keeps start and the Z difference.
                    if (useShiftVertical && RhinoMath.EpsilonEquals(line.Direction.X, 0.0, RhinoMath.ZeroTolerance) && RhinoMath.EpsilonEquals(line.Direction.Y, 0.0, RhinoMath.ZeroTolerance))
                    {
                        line = new Rhino.Geometry.Line(start, start + new Rhino.Geometry.Vector3d(0.0, 0.0, line.Direction.Z));
                        usedShiftForVertical = true;
                    }
                    else
                    {
                        usedShiftForVertical = false;
                    }
                    return Rhino.Commands.Result.Success;
                }
                if (result == Rhino.Input.GetResult.Number)
                {
                    // A typed number gives a vertical line of that length from start, going
                    // downward for a negative value. Example: start (2, 0, 0) and 3 give end (2,
                    // 0, 3), so Process sees midpoint X 2.
                    line = new Rhino.Geometry.Line(start, start + new Rhino.Geometry.Vector3d(0.0, 0.0, restPoint.Number()));
                    return Rhino.Commands.Result.Success;
                }
            }
        }

        private List<Guid> AddObjects(RhinoDoc doc, IList<ContourSegment> curves, double lastHeight)
        {
            // Also makes Height the current layer, where objects added below without attributes
            // land.
            var layerIndex = AddLayerGetIndex(doc, "Height", System.Drawing.Color.FromArgb(unchecked((int)0x80FF0000)));

            // results collects the ids of everything added, while ids, the returned list, gets
            // only the zero-distance copies.
            var results = new List<Guid>();
            var ids = new List<Guid>();

            // The first pass handles the −147 marker and polyline curves with fewer than two
            // points. All other curves wait for the second pass.
            foreach (var pCurve in curves)
            {
                if (pCurve.Distance < 0)
                {
                    if (pCurve.Distance == -147)
                    {
                        // No attributes are passed, so the copy lands on the current layer, which
                        // AddLayerGetIndex just set to "Height".
                        results.Add(doc.Objects.AddCurve(pCurve.CurveGeometry));
                        continue;
                    }

                    // Process already drops every other negative distance, so no other negative
                    // value reaches this point.
                    continue;

                }
                else if (pCurve.CurveGeometry is PolylineCurve polylineCurve && polylineCurve.PointCount < 2)
                {
                    // The short polyline is moved up by its distance and placed on Height, with
                    // its decoration cleared.
                    var clone = polylineCurve.Duplicate();
                    clone.Transform(Rhino.Geometry.Transform.Translation(0.0, 0.0, pCurve.Distance));
                    var source = doc.Objects.Find(pCurve.ObjectId);

                    var attrs = source.Attributes.Duplicate();
                    attrs.LayerIndex = layerIndex;
                    attrs.ObjectDecoration = ObjectDecoration.None;
                    results.Add(doc.Objects.Add(clone, attrs));
                    continue;
                }

            }

            // The second pass handles every non-negative segment, so a polyline handled in the
            // first pass is processed again here.
            foreach (var pCurve in curves)
            {
                if (pCurve.Distance < 0)
                {
                    continue;
                }

                var sourceCurve = pCurve.CurveGeometry;
                var translated = sourceCurve.DuplicateCurve();
                translated.Transform(Rhino.Geometry.Transform.Translation(0.0, 0.0, pCurve.Distance));
                // height is the distance plus the entered height. The static equals the lastHeight
                // argument in this command. Example: distance 5 and height 100 give 105.
                var height = pCurve.Distance + _lastHeight;

                // A zero-distance curve is only copied in place and keeps its own layer. These
                // copies are the ids the method returns.
                if (RhinoMath.EpsilonEquals(pCurve.Distance, 0.0, RhinoMath.ZeroTolerance))
                {
                    var src = doc.Objects.Find(pCurve.ObjectId);
                    var attributes = src.Attributes.Duplicate();

                    attributes.ObjectDecoration = ObjectDecoration.None;
                    var id = doc.Objects.Add(translated, attributes);
                    if (id != Guid.Empty)
                        ids.Add(id);
                    continue;
                }

                var currName = doc.Objects.Find(pCurve.ObjectId).Attributes.Name;
                // Curves named "pHouse" or unnamed get walls and a raised copy. Names containing
                // "table" get a tabletop and sides, and any other name gets a plain extrusion.
                if (currName == "pHouse" || string.IsNullOrEmpty(currName))
                {
                    // The four values are tolerance and angle tolerance (both unset), minimum
                    // segment length 0, and maximum segment length one twentieth of the
                    // bounding-box diagonal, e.g. 20 for a diagonal of 400.
                    var polyline = sourceCurve.ToPolyline(Rhino.RhinoMath.UnsetValue,
                      Rhino.RhinoMath.UnsetValue, 0.0,
                      sourceCurve.GetBoundingBox(false).Diagonal.Length / 20).ToPolyline();

                    // There is room for three segments stored as x1, y1, x2, y2. Y changes after the
                    // third are not stored.
                    double[] aPoints = new double[12];
                    var cnt = 0;
                    // NaN differs from every Y, so the first point always counts as a change.
                    var prev = double.NaN;
                    int ptc = 0;
                    Point3d frompoint = new Point3d();

                    foreach (Point3d p in polyline)
                    {
                        // Example: points (0,0), (5,0), (5,3), (8,3), (8,6) store (0,0)→(5,3) and
                        // (5,3)→(8,6), with cnt ending at 8. Points sharing the previous Y are
                        // skipped, so each pair runs between the first points of successive Y
                        // runs.
                        if (prev != p.Y)
                        {
                            //if not first point and outer form removed 
                            if (ptc != 0 && cnt < aPoints.Length)
                            {
                                aPoints[cnt + 0] = frompoint.X;
                                aPoints[cnt + 1] = frompoint.Y;
                                aPoints[cnt + 2] = p.X;
                                aPoints[cnt + 3] = p.Y;
                                cnt += 4;
                            }
                            prev = p.Y;
                            //store 1st point 
                            frompoint.X = p.X;
                            frompoint.Y = p.Y;
                            frompoint.Z = p.Z;

                            ptc++;
                        }
                    }
                    // Walls are made only for a positive entered height. The last Y-change point
                    // is written into slots 8–11, replacing any third pair stored above, so the
                    // third wall is always the short stub.
                    if (lastHeight > 0.0)
                    {
                        //last point 
                        aPoints[8] = frompoint.X;
                        aPoints[9] = frompoint.Y;
                        aPoints[10] = frompoint.X;
                        aPoints[11] = frompoint.Y;

                        // Three slots give three walls. Slots left unfilled hold zeros and give a
                        // stub at X 0, Y 0.
                        for (var slot = 0; slot < aPoints.Length; slot += 4)
                        {
                            // Walls stand on the raised curve: Min.Z is the lowest point of its box.
                            var start = new Rhino.Geometry.Point3d(aPoints[slot + 0], aPoints[slot + 1], translated.GetBoundingBox(false).Min.Z);
                            var end = new Rhino.Geometry.Point3d(aPoints[slot + 2], aPoints[slot + 3], translated.GetBoundingBox(false).Min.Z);
                            var wallLine = new Rhino.Geometry.Line();
                            double d = start.DistanceTo(end);
                            // Pairs more than 0.001 apart give a horizontal base at the start's Z.
                            // Closer pairs give a 0.001-long vertical line instead of a
                            // zero-length one.
                            if (d > 0.001)
                            {
                                wallLine = new Rhino.Geometry.Line(start, new Rhino.Geometry.Point3d(end.X, end.Y, start.Z));
                            }
                            else
                            {
                                wallLine = new Rhino.Geometry.Line(start, start + new Rhino.Geometry.Vector3d(0.0, 0.0, 0.001));
                            }

                            // The wall height is the entered height plus 600, e.g. 700 for 100,
                            // and true asks for caps.
                            var extrusion = Rhino.Geometry.Extrusion.Create(wallLine.ToNurbsCurve(), lastHeight + 600, true);

                            var source = doc.Objects.Find(pCurve.ObjectId);
                            var attributes = source.Attributes.Duplicate();
                            attributes.LayerIndex = layerIndex;

                            if (extrusion != null)
                            {
                                results.Add(doc.Objects.Add(extrusion, attributes));
                            }
                        }
                    }
                    var sourceObject = doc.Objects.Find(pCurve.ObjectId);
                    var attr = sourceObject.Attributes.Duplicate();
                    attr.LayerIndex = layerIndex;
                    attr.ObjectDecoration = ObjectDecoration.None;
                    // The raised copy itself goes to Height alongside its walls.
                    results.Add(doc.Objects.Add(translated, attr));
                    continue;

                }

                else if (currName.IndexOf("table", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    sourceCurve.IsClosed && sourceCurve is PolylineCurve tablePolyline && tablePolyline.PointCount == 5)
                {
                    // A closed 5-point polyline is a four-sided outline whose last point repeats
                    // the first. NormalizeDomain returns the same instance, so sourceCurve itself
                    // is reparameterized.
                    var tableCurve = NormalizeDomain(sourceCurve);
                    if (tableCurve != null)
                    {
                        // The top is the planar fill moved 650 up, and the sides are extruded 740
                        // up from the untranslated outline. Both are added without attributes, so
                        // they go to the current Height layer.
                        var xform = Rhino.Geometry.Transform.Translation(0.0, 0.0, 650);
                        var planar = Brep.CreatePlanarBreps(tableCurve, doc.ModelAbsoluteTolerance);
                        var topId = planar != null && planar.Length > 0 ? doc.Objects.AddBrep(planar[0]) : Guid.Empty;
                        doc.Objects.Transform(topId, xform, true);
                        if (topId != Guid.Empty) results.Add(topId);
                        results.Add(doc.Objects.AddSurface(Surface.CreateExtrusion(sourceCurve, new Vector3d(0.0, 0.0, 740))));
                    }


                }

                else
                {
                    // The extrusion height is the distance plus height, i.e. twice the distance
                    // plus the entered height: distance 5 and height 100 give 110.
                    var extrusion = Rhino.Geometry.Extrusion.Create(translated.ToNurbsCurve(), pCurve.Distance + height, true);

                    var originalObject = doc.Objects.Find(pCurve.ObjectId);
                    var attributes = originalObject.Attributes.Duplicate();
                    attributes.LayerIndex = layerIndex;

                    if (extrusion != null)
                    {
                        results.Add(doc.Objects.Add(extrusion, attributes));
                        continue;
                    }
                }
            }
            // Returns ids, not results.
            return ids;
        }

        private Rhino.Commands.Result SetupLayers(RhinoDoc doc, IList<Guid> ids)
        {
            // Null or empty input returns Failure without any prompt.
            if (ids == null || ids.Count == 0)
            {
                return Rhino.Commands.Result.Failure;
            }
            // The set drops duplicate ids, so no object is counted twice on a layer.
            var idSet = ids.ToHashSet();
            foreach (var layer in doc.Layers)
            {
                var name = layer.Name;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // count is per layer: how many source objects sit on it.
                var count = 0;
                foreach (var id in idSet)
                {
                    var sourceObject = doc.Objects.Find(id);
                    if (sourceObject.Attributes.LayerIndex == layer.Index)
                    {
                        count += 1;
                        // The question is asked for each matching object until one answer is Yes,
                        // and then break moves on to the next layer.
                        var createCounterpart = Rhino.UI.Dialogs.ShowMessage("Create a counterpart for " + name + " layer with X-ray Object Material marker?", "PriviRo", Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question) == Rhino.UI.ShowMessageResult.Yes;
                        if (createCounterpart)
                        {
                            // GetMarkedLayer also makes the marked layer current.
                            var markedLayer = GetMarkedLayer(layer, name);
                            var dup = sourceObject.DuplicateGeometry();
                            // The fresh attributes carry nothing over from the source except the
                            // new layer, and the color comes from the object's own attribute
                            // color.
                            var attributes = new Rhino.DocObjects.ObjectAttributes();
                            attributes.LayerIndex = markedLayer.Index;
                            attributes.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                            attributes.ObjectId = System.Guid.Empty;
                            doc.Objects.Add(dup, attributes);
                            break;
                        }
                        continue;
                    }
                }

                // Layers that hold none of the source objects, which can include the Height layer,
                // are offered for deletion.
                if (count == 0)
                {
                    if (Rhino.UI.Dialogs.ShowMessage(name + " layer has no objects of the given command. Delete it?", "PriviRo", Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question) == Rhino.UI.ShowMessageResult.Yes)
                    {
                        // The true argument deletes quietly.
                        doc.Layers.Delete(layer.Index, true);
                    }
                }
            }
            return Rhino.Commands.Result.Success;
        }

        private int AddLayerGetIndex(RhinoDoc doc, string layerName, System.Drawing.Color layerColor)
        {
            // An existing layer with this name is reused rather than duplicated. Either way it
            // becomes current, which is why objects added later without attributes land on it.
            var existing = doc.Layers.FindName(layerName);
            if (existing != null)
            {
                doc.Layers.SetCurrentLayerIndex(existing.Index, true);
                return existing.Index;
            }
            int layerIndex = doc.Layers.Add(layerName, layerColor);
            doc.Layers.SetCurrentLayerIndex(layerIndex, true);
            return layerIndex;
        }

        private Layer GetMarkedLayer(Layer layer, string name)
        {
            string newName = $"{name}_Marked";
            // Works on the active document rather than on the command's doc argument.
            var doc = RhinoDoc.ActiveDoc;
            return doc.Layers[AddLayerGetIndex(doc, newName, System.Drawing.Color.LightBlue)];
            
        }

        private Curve NormalizeDomain(Curve curve)
        {
            if (curve == null)
            {
                return null;
            }

            // Reparameterizes the given curve in place to 0..1 without changing its shape, and
            // returns the same instance.
            curve.Domain = new Interval(0.0, 1.0);
            return curve;
        }
    }
}
