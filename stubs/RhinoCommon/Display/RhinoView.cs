// Stand-in for the CAD host's view table (RhinoDoc.Views), RhinoView and RhinoViewport: one
// perspective view with a camera. Nothing is drawn, so redraws do nothing.
using System.Collections.Generic;
using System.Threading;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class ViewTable
    {
        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView("Perspective");
        }

        public RhinoView ActiveView { get; }
        public bool RedrawEnabled { get; set; } = true;

        public void Redraw() { }
    }

    public partial class RhinoView
    {
        static int lastSerialNumber;

        internal RhinoView(string name)
        {
            ActiveViewport = new RhinoViewport(name);
            RuntimeSerialNumber = (uint)Interlocked.Increment(ref lastSerialNumber);
        }

        public RhinoViewport ActiveViewport { get; }
        public uint RuntimeSerialNumber { get; }

        public void Redraw() { }
    }

    public partial class RhinoViewport
    {
        readonly Stack<(Point3d location, Point3d target, Vector3d up, bool parallel, double lens)> projections =
            new Stack<(Point3d, Point3d, Vector3d, bool, double)>();

        internal RhinoViewport(string name)
        {
            Name = name;
            CameraLocation = new Point3d(30, -40, 20);
            CameraTarget = Point3d.Origin;
            CameraUp = Vector3d.ZAxis;
            Camera35mmLensLength = 50;
        }

        public string Name { get; }
        public Point3d CameraLocation { get; private set; }
        public Point3d CameraTarget { get; private set; }
        public Vector3d CameraDirection => CameraTarget - CameraLocation;
        public Vector3d CameraUp { get; set; }
        public bool IsParallelProjection { get; private set; }
        public double Camera35mmLensLength { get; private set; }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
        }

        /// <summary>
        /// The symmetricFrustum argument is ignored in this stub, and only the projection flag and
        /// lens length change, whereas RhinoCommon also rebuilds the viewport frustum.
        /// </summary>
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsParallelProjection = false;
            Camera35mmLensLength = lensLength;
            return true;
        }

        /// <summary>
        /// Only these five camera values are saved here, not the whole viewport projection as in
        /// RhinoCommon.
        /// </summary>
        public void PushViewProjection() =>
            projections.Push((CameraLocation, CameraTarget, CameraUp, IsParallelProjection, Camera35mmLensLength));

        public bool PopViewProjection()
        {
            if (projections.Count == 0) return false;
            (CameraLocation, CameraTarget, CameraUp, IsParallelProjection, Camera35mmLensLength) = projections.Pop();
            return true;
        }
    }
}
