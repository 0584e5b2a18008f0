/*
 * Lets the user pick two or more control-point grips and orders them by grip index. Each grip's Z
 * is then set evenly between the first and last grip's Z, keeping X and Y. The moved grips are
 * written back to each owning object once.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace PriviRo
{
    /// <summary>
    /// Distributes the Z heights of the selected control points linearly between the first and the last one
    /// </summary>
    public class pLinearDistributeCVsInZ : Command
    {
        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "pLinearDistributeCVsInZ";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
                return Result.Failure;

            var gripObjects = new List<GripObject>(8);

            var result = SelectGrips(doc, gripObjects);
            if (result != Result.Success)
                return result;

            DistributeGrips(doc, gripObjects);

            doc.Views.Redraw();

            return Result.Success;
        }

        private Result SelectGrips(RhinoDoc doc, List<GripObject> gripObjects)
        {
            var getGrip = new GetObject();
            getGrip.SetCommandPrompt("Select control points");
            getGrip.GeometryFilter = ObjectType.Grip;
            getGrip.EnableTransparentCommands(false);
            // Grips already selected before the command starts are accepted.
            getGrip.EnablePreSelect(true, true);
            getGrip.GetMultiple(2, 0);

            if (getGrip.CommandResult() != Result.Success)
                return getGrip.CommandResult();

            for (var i = 0; i < getGrip.ObjectCount; i++)
            {
                // Picks that are not GripObject instances are dropped, and fewer than two
                // remaining grips is a failure.
                if (getGrip.Object(i).Object() is GripObject gripObject)
                    gripObjects.Add(gripObject);
            }

            return gripObjects.Count < 2
                ? Result.Failure
                : Result.Success;
        }

        private void DistributeGrips(RhinoDoc doc, List<GripObject> gripObjects)
        {
            // Sorting by Index puts the grips in their order on the owner rather than in pick
            // order.
            var indexById = new Dictionary<uint, int>();
            foreach (var gripObject in gripObjects)
                indexById[gripObject.RuntimeSerialNumber] = gripObject.Index;

            gripObjects.Sort((first, second) =>
                indexById[first.RuntimeSerialNumber].CompareTo(indexById[second.RuntimeSerialNumber]));

            var startZ = gripObjects[0].CurrentLocation.Z;
            var endZ = gripObjects[gripObjects.Count - 1].CurrentLocation.Z;

            var locations = new Point3d[gripObjects.Count];
            for (var i = 0; i < gripObjects.Count; i++)
            {
                var location = gripObjects[i].CurrentLocation;
                // Z steps by equal amounts per position. Example: four grips from Z 0 to Z 9 get
                // 0, 3, 6 and 9; the count is at least two, so count - 1 is never zero.
                location.Z = startZ + (endZ - startZ) * i / (gripObjects.Count - 1);
                locations[i] = location;
            }

            MoveGrips(gripObjects, locations);

            // The set lets an owner with several moved grips get GripUpdate only once.
            var updatedOwners = new HashSet<Guid>();
            foreach (var gripObject in gripObjects)
            {
                if (!updatedOwners.Add(gripObject.OwnerId))
                    continue;

                var owner = doc.Objects.FindId(gripObject.OwnerId);
                if (owner != null)
                    doc.Objects.GripUpdate(owner, true);
            }
        }

        private void MoveGrips(List<GripObject> gripObjects, Point3d[] locations)
        {
            // Stops at the shorter of the two lists.
            for (var i = 0; i < gripObjects.Count && i < locations.Length; i++)
                gripObjects[i].Move(locations[i]);
        }
    }
}
