// Stand-in for the CAD host's Rhino.Render.TextureMapping: how texture coordinates are laid on an
// object. Only box mappings are made here.
using System;
using Rhino.Geometry;

namespace Rhino.Render
{
    public partial class TextureMapping : IDisposable
    {
        Plane plane;
        Interval dx, dy, dz;

        public Transform UvwTransform { get; set; } = Transform.Identity;

        /// <summary>A box of the three intervals on the plane's axes projects the texture on its six sides.</summary>
        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
            new TextureMapping { plane = plane, dx = dx, dy = dy, dz = dz };

        internal TextureMapping Duplicate() => (TextureMapping)MemberwiseClone();

        public void Dispose() { }

        public override string ToString() => $"box at {plane.Origin + plane.XAxis * dx.Min + plane.YAxis * dy.Min + plane.ZAxis * dz.Min}" +
            $" size {Math.Abs(dx.Length):0.###}x{Math.Abs(dy.Length):0.###}x{Math.Abs(dz.Length):0.###}";
    }
}
