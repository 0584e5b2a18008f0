/*
 * Geometry helpers for pOffsetPushPull: picking one face, replacing an object's geometry with an
 * undo record, and flattening a mesh face onto its best-fit plane. It also builds closed outlines
 * of mesh and Brep faces moved along their normals. Mesh faces and Brep faces take separate paths,
 * each working on the face index or face list it is given.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PriviRo
{
    public partial class pOffsetPushPull
    {
        /// <summary>
        /// 在视图中拾取要推拉的面（Mesh 面或 Brep 面；也可拾取整个物体，调用方会拒绝）。取消时返回 null。
        /// </summary>
        private PickedFace Pick()
        {
            var go = new GetObject();
            go.SetCommandPrompt("选择要推拉的面");
            go.GeometryFilter = ObjectType.MeshFace | ObjectType.Surface | ObjectType.Mesh | ObjectType.Brep;
            // SubObjectSelect lets the pick return a single face instead of only the whole object.
            go.SubObjectSelect = true;
            // GetMultiple(1, 1) accepts exactly one object; cancelling, or any other result,
            // returns null.
            if (go.GetMultiple(1, 1) != GetResult.Object)
                return null;

            return new PickedFace { ObjRef = go.Object(0) };
        }

        /// <summary>
        /// 拾取结果：所选物体或其子对象（面）。
        /// </summary>
        private sealed class PickedFace
        {
            public ObjRef ObjRef { get; set; }
        }

        /// <summary>
        /// 用新几何体替换文档中的物体（Id 不变），返回可撤销的编辑记录；替换失败时返回 null，文档不变。
        /// </summary>
        protected static CommandEdit ReplaceObjectGeometry(RhinoDoc doc, ObjRef objRef, GeometryBase geometry)
        {
            // The copy is taken before Replace, because afterwards the object holds the new
            // geometry; the edit record keeps it as the earlier state.
            var previous = objRef.Object().DuplicateGeometry();
            if (!doc.Objects.Replace(objRef.ObjectId, geometry, true))
                return null;

            return new CommandEdit { ReplacedObjectId = objRef.ObjectId, PreviousGeometry = previous };
        }

        /// <summary>
        /// 展平 Mesh 面：把该面的顶点投影到其拟合平面上。面索引无效或顶点不成平面时返回 false，
        /// report 为 true 时在命令行说明原因。
        /// </summary>
        private static bool FlattenMeshFace(Mesh mesh, int faceIndex, bool report)
        {
            // An out-of-range face index gives an empty list, which the plane fit rejects, so no
            // separate check is needed. Distinct drops repeated indices, so each vertex is moved
            // only once.
            var indices = faceIndex >= 0 && faceIndex < mesh.Faces.Count ? GetQuadIndices(mesh.Faces[faceIndex]).Distinct().ToList() : new List<int>();
            if (Plane.FitPlaneToPoints(indices.Select(i => new Point3d(mesh.Vertices[i])), out var plane) != PlaneFitResult.Success)
            {
                if (report)
                    RhinoApp.WriteLine($"pPushPull: 面 {faceIndex} 无法展平。");
                return false;
            }

            foreach (var i in indices)
                mesh.Vertices.SetVertex(i, plane.ClosestPoint(new Point3d(mesh.Vertices[i])));
            return true;
        }

        /// <summary>
        /// Mesh 面的闭合轮廓（首尾相接的多段线）；plane 为沿面法线移动 val 后的面平面。面索引无效时返回 null。
        /// </summary>
        private static Curve SelectClosedFlattenCurve(Mesh mesh, int faceIndex, double val, ref Plane plane)
        {
            if (faceIndex < 0 || faceIndex >= mesh.Faces.Count)
                return null;

            // Distinct removes repeated indices, so the outline has no zero-length segment.
            var points = GetQuadIndices(mesh.Faces[faceIndex]).Distinct().Select(i => new Point3d(mesh.Vertices[i])).ToList();
            // BuildOffsetFaceCurves reads FaceNormals[faceIndex] afterwards.
            mesh.FaceNormals.ComputeFaceNormals();
            Vector3d normal = mesh.FaceNormals[faceIndex];
            // For example, val = 2, normal (0,0,1) and first vertex (0,0,0) give a plane through
            // (0,0,2), parallel to the face.
            plane = new Plane(points[0] + normal * val, normal);
            // Appending the first point again closes the polyline.
            points.Add(points[0]);
            return new PolylineCurve(points);
        }

        /// <summary>
        /// 提取 Brep 各面的外轮廓：沿面法线移动 height，再在该平面内偏移 offset。
        /// plane 为第一条轮廓所在的平面；没有可用的面时返回空列表。
        /// </summary>
        private static List<Curve> ProcessBrepFace(Brep brep, double offset, double height, out Plane plane)
        {
            plane = Plane.WorldXY;
            var curves = new List<Curve>();
            for (var i = 0; i < brep.Faces.Count; i++)
            {
                // Faces that are not planar are skipped.
                if (!brep.Faces[i].TryGetPlane(out var facePlane))
                    continue;

                // The plane origin and the outline are moved by the same vector, so the offset is
                // done within the moved face plane.
                var move = facePlane.ZAxis * height;
                facePlane.Origin += move;
                var outline = brep.Faces[i].OuterLoop.To3dCurve();
                outline.Transform(Rhino.Geometry.Transform.Translation(move));
                // Offset can return null or several pieces. Only the first piece is kept, and a
                // face that yields none is skipped. The tolerance comes from the active document.
                var curve = outline.Offset(facePlane, offset, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp)?.FirstOrDefault();
                if (curve == null)
                    continue;

                // The plane is taken from the first face that produced a curve, which need not be
                // face 0.
                if (curves.Count == 0)
                    plane = facePlane;
                curves.Add(curve);
            }

            return curves;
        }
    }
}
