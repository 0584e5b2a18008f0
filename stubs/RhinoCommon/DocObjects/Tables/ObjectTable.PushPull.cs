// Part of the stand-in for the CAD host's object table: replacing by any geometry and deleting
// with the mode flag.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        /// <summary>Puts a copy under the same id; false for an unknown id or invalid geometry.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes) => ReplaceGeometry(objectId, geometry?.Duplicate());

        public bool Delete(Guid objectId, bool quiet, bool ignoreModes) => Delete(objectId, quiet);
    }
}
