/*
 * Pushes or pulls one picked face of a mesh or brep and passes the result to ReplaceObjectGeometry
 * with the picked reference. RunCommand first gathers parameters, from the form or from
 * command-line options when debugging is on. It then builds an ObjectData for the picked face and
 * sends it to ApplyMeshPushPull or ApplyBrepPushPull. The parameters live in static fields shared
 * by every instance and by pOffsetPushPullMul, so they carry over between runs and between the two
 * commands. The mesh path flattens faces and shifts vertices along world Z. The brep path builds a
 * two-quad mesh from the face outline, reshapes a NURBS surface taken from that mesh, and takes
 * boolean differences between that surface and the mesh's brep.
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
    /// pOffsetPushPull - 单物体推拉命令
    /// 仅对单个物体执行推拉操作，用于编辑物体的局部形状
    /// </summary>
    public partial class pOffsetPushPull : Command
    {
        // 命令历史记录（使用静态变量统一管理）
        protected static double s_height = 3.0;
        /// <summary>
        /// Reaches only ProcessBrepFace, through ExecuteBrepPushPull.
        /// </summary>
        protected static double s_offset = 0.0;
        /// <summary>
        /// Toggled by the Move option and shown in the prompt's default text. The push-pull paths
        /// here take their direction from s_isTop instead.
        /// </summary>
        protected static bool s_direction = true;
        /// <summary>
        /// Chooses up or down. Meshes get a +Z shift or a flip and −Z shift, and breps get the
        /// moveOut flag and the sign of origHeight.
        /// </summary>
        protected static bool s_isTop = true;
        /// <summary>
        /// When true, the brep path adds s_height to the space passed to BuildSubMesh.
        /// </summary>
        protected static bool s_union = true;

        public pOffsetPushPull()
        {
            Instance = this;
        }

        public static pOffsetPushPull Instance { get; private set; }

        public override string EnglishName => "_pOffsetPushPull";

        /// <summary>
        /// 命令执行逻辑
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // 获取命令参数
                if (!GetCommandParameters())
                    return Result.Failure;

                // 获取目标对象（使用 ObjectData）
                var selection = GetTargetObjectData(out var dataModel);
                // Every None result, including a whole-object pick, is reported as Cancel.
                if (selection == SelectionMode.None || dataModel == null)
                    return Result.Cancel;

                // The edit either path returns is not read here. The command reports Success once
                // the path returns without throwing.
                if (dataModel.IsMesh)
                {
                    ApplyMeshPushPull(doc, dataModel);
                }
                else
                {
                    ApplyBrepPushPull(doc, dataModel);
                }

                doc.Views.Redraw();
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"pPushPull: 执行时发生错误：{ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// 获取命令参数（交互式输入）
        /// </summary>
        protected bool GetCommandParameters()
        {
            if (PMeshPushPullBug.DebugEnabled)
                return GetCommandLineParameters();

            // The form is shown semi-modally, and its Ok flag decides whether the command goes on.
            // A form closed without Ok makes RunCommand return Failure.
            var form = ArchForm.Instance;
            // 弹出面板
            form.ShowSemiModal();

            return form.Ok;
        }

        protected bool GetCommandLineParameters()
        {
            // Each option click updates the static fields at once and prompts again. Values chosen
            // before a later Cancel are therefore kept for the next run, even though this method
            // returns false.
            var getOption = new GetOption();
            getOption.SetCommandPrompt("选择朝向、偏移体");

            // 添加选项：朝上（顶面）或朝下（底面）
            var topOption = getOption.AddOption("Top");
            var bottomOption = getOption.AddOption("Bottom");
            var unionOption = getOption.AddOption("Union");
            var moveOption = getOption.AddOption("Move");

            // 添加选项：高度值
            var heightOptionValue = new OptionDouble(s_height, 0.001, double.MaxValue);
            // Height accepts 0.001 up to double.MaxValue, while Offset has no limits.
            var heightOption = getOption.AddOptionDouble("Height", ref heightOptionValue);

            // 添加选项：偏移值
            var offsetOptionValue = new OptionDouble(s_offset);
            var offsetOption = getOption.AddOptionDouble("Offset", ref offsetOptionValue);


            // 初始化选项的默认值（基于记忆值）
            if (s_isTop)
                getOption.SetDefaultString("Top");
            else
                getOption.SetDefaultString("Bottom");

            // 循环获取选项，直到用户完成操作或取消
            while (true)
            {
                var result = getOption.Get();

                // Clicking a number option stores the edited value and prompts again without
                // touching the default text.
                if (result == GetResult.Option && getOption.Option().Index == heightOption)
                {
                    s_height = heightOptionValue.CurrentValue;
                    continue;
                }
                else if (result == GetResult.Option && getOption.Option().Index == offsetOption)
                {
                    s_offset = offsetOptionValue.CurrentValue;
                    continue;
                }

                if (result == GetResult.Option)
                {
                    // Top and Bottom set s_isTop. Union and Move flip their flags on each click,
                    // so two clicks restore the old value.
                    var option = getOption.Option();

                    // 处理方向选项
                    if (option.Index == topOption)
                        s_isTop = true;
                    else if (option.Index == bottomOption)
                        s_isTop = false;
                    else if (option.Index == unionOption)
                        s_union = !s_union;
                    else if (option.Index == moveOption)
                        s_direction = !s_direction;

                    // 更新默认值
                    var defaultString = s_isTop ? "Top" : "Bottom";
                    // Example: Bottom with union on and Move flipped once from true gives "Bottom
                    // Boolean Union In".
                    defaultString += s_union ? " Boolean Union" : " Direct";
                    defaultString += s_direction ? " Out" : " In";
                    getOption.SetDefaultString(defaultString);

                    continue;
                }

                // 用户按了回车或右键确认
                if (result == GetResult.Number || result == GetResult.Nothing)
                    break;

                // 用户取消
                if (result == GetResult.Cancel)
                    return false;

                // Any other result, such as a typed string, also accepts the current values.
                break;
            }

            return true;
        }

        /// <summary>
        /// Collects the corner points of a closed curve into points and returns whether any were
        /// added. A curve that is a polyline gives all its vertices, and for a closed polyline the
        /// last one repeats the first. Any other closed curve is filled with a planar brep and
        /// gives the first CountU − 1 control points of the v = 0 row of its surface. Open or
        /// invalid curves, and curves that can't be filled, return false and add nothing.
        /// </summary>
        private static bool TryAddCurveStartPoints(List<Point3d> points, Curve curve)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed)
                return false;

            if (curve.TryGetPolyline(out var polyline) && polyline.Count > 0)
            {
                for (var i = 0; i < polyline.Count; i++)
                    points.Add(polyline[i]);

                return true;
            }

            var faceBrep = Brep.CreatePlanarBrep(curve);
            if (faceBrep == null || faceBrep.Length == 0 || faceBrep[0].Surfaces.Count == 0)
                return false;

            var nurbsData = faceBrep[0].Surfaces[0].ToNurbsSurface();
            if (nurbsData == null || nurbsData.Points.CountU <= 1)
                return false;

            for (var i = 0; i < nurbsData.Points.CountU - 1; i++)
            {
                var xyz = nurbsData.Points.GetControlPoint(i, 0);
                points.Add(new Point3d(xyz.Location.X, xyz.Location.Y, xyz.Location.Z));
            }

            return true;
        }

        /// <summary>
        /// 获取目标对象（Mesh 或 Brep）
        /// </summary>
        private SelectionMode GetTargetObjectData(out ObjectData data)
        {
            // Only a face pick produces data. A mesh needs a MeshFace component and a brep a
            // BrepFace, so FaceIndex is always set when the result is not None. Whole objects, and
            // anything that is neither mesh nor brep, give None with data null.
            data = null;
            var picked = Pick();
            if (picked == null)
                return SelectionMode.None;

            var objRef = picked.ObjRef;
            data = new ObjectData
            {
                ObjRef = objRef
            };

            // Meshes are checked before breps, so an object that yields both is treated as a mesh.
            var mesh = objRef.Mesh();
            if (mesh != null)
            {
                data.Mesh = mesh;

                // 如果选择了子对象（面），记录面索引
                if (objRef.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.MeshFace)
                {
                    data.FaceIndex = objRef.GeometryComponentIndex.Index;
                    return SelectionMode.Mesh2;
                }

                data = null;
                return SelectionMode.None;
            }

            var brep = objRef.Brep();
            if (brep == null)
            {
                data = null;
                return SelectionMode.None;
            }

            data.Brep = brep;

            // 如果选择了子对象（面），记录面索引
            if (objRef.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace)
            {
                data.FaceIndex = objRef.GeometryComponentIndex.Index;
                return SelectionMode.Brep2;
            }

            data = null;
            return SelectionMode.None;
        }

        /// <summary>
        /// 推拉目标对象的数据（对象引用、几何体与所选面索引）。
        /// </summary>
        protected sealed class ObjectData
        {
            public ObjRef ObjRef { get; set; }
            public Brep Brep { get; set; }
            public Mesh Mesh { get; set; }
            /// <summary>
            /// −1 means no face was picked, and IsSubObjectSelection tests for exactly that.
            /// </summary>
            public int FaceIndex { get; set; } = -1;

            /// <summary>
            /// Mesh wins over Brep when both are set, and the apply methods branch on this flag.
            /// </summary>
            public bool IsMesh => Mesh != null;
            public bool IsSubObjectSelection => FaceIndex >= 0;
        }

        /// <summary>
        /// 展平推拉 Mesh（单物体）
        /// </summary>
        protected CommandEdit ApplyMeshPushPull(RhinoDoc doc, ObjectData data)
        {
            if (data.Mesh == null)
                return null;

            // Edits happen on a copy, so each early null return leaves the document's mesh as it
            // was.
            var mesh = data.Mesh.DuplicateMesh();

            // 如果选择了子对象（面），只处理该面
            if (data.IsSubObjectSelection)
            {
                // A face that FlattenMeshFace rejects aborts the whole edit.
                if (!FlattenMeshFace(mesh, data.FaceIndex, true))
                    return null;
            }
            else
            {
                // 整个 Mesh，展平所有可闭合面
                var flattenedMeshes = new List<Mesh>();
                // Each face gets its own full copy of the mesh with only that face flattened, and
                // all the copies are merged. A 12-face mesh therefore ends as 12 appended meshes,
                // and one failure aborts the edit.
                for (var i = 0; i < mesh.Faces.Count; i++)
                {
                    var flattenedPart = mesh.DuplicateMesh();
                    if (!FlattenMeshFace(flattenedPart, i, false))
                        return null;

                    flattenedMeshes.Add(flattenedPart);
                }

                mesh = MergeMeshes(flattenedMeshes);
            }

            // 执行推拉操作
            if (s_isTop)
            {
                // The offset is along world Z, not along the face normals. The Bottom branch below
                // reverses orientation and moves down by s_height.
                OffsetMeshVertices(mesh, s_height);
            }
            else
            {
                // 反向推拉：反转法线并偏移
                mesh.FaceNormals.ComputeFaceNormals();
                // Face normals are computed first, so the flip below reverses them along with the
                // vertex normals and the face winding.
                FlipMeshNormals(mesh);
                OffsetMeshVertices(mesh, -s_height);
            }

            // The returned CommandEdit comes from ReplaceObjectGeometry, which is given the edited
            // copy.
            return ReplaceObjectGeometry(doc, data.ObjRef, mesh);
        }

        /// <summary>
        /// 计算 Mesh 子对象的偏移操作。将内部算法拆分到单独的方法中进行。
        /// </summary>
        private int ComputeOffsetForAxis(Mesh mesh, bool moveOut)
        {
            return 1;
        }

        /// <summary>
        /// 判断是否为轴对齐（按阈值）
        /// </summary>
        private static bool IsAxisAlignedValue(double value, double tolerance, bool strict)
        {
            // A normal component counts as axis-aligned when its magnitude is near 1. Strict mode
            // allows a gap of 1e−7. Otherwise the gap is tolerance, or 1e−5 when tolerance is not
            // positive. Example: 0.999995 passes with tolerance 0 but fails in strict mode.
            var abs = Math.Abs(value);
            var eps = 1e-7;
            return strict ? abs >= 1.0 - eps : abs >= 1.0 - (tolerance > 0 ? tolerance : 1e-5);
        }

        /// <summary>
        /// 构建一个偏移平面曲线，基于给定封闭曲线的一系列点。
        /// </summary>
        private List<Curve> BuildOffsetFaceCurves(Mesh mesh, int faceIndex, double val, out Plane plane)
        {
            // Finds the closed outline of a mesh face and places a plane val beyond it along an
            // axis-aligned normal. It then offsets the outline on that plane until a single curve
            // comes back.
            var closedPoints = new List<Point3d>();
            var facePlane = Plane.WorldXY;
            var closedCurve = SelectClosedFlattenCurve(mesh, faceIndex, val, ref facePlane);
            if (closedCurve == null)
            {
                plane = Plane.WorldXY;
                return new List<Curve>();
            }

            // The out plane is WorldXY on both return paths.
            plane = Plane.WorldXY;

            // 提取闭合曲线的控制点
            TryAddCurveStartPoints(closedPoints, closedCurve);

            // 计算法线方向，优先找与主轴对齐的法线
            var alignedNormal = Vector3d.Unset;
            // The first outline point whose probed neighbourhood has a normal within 1e−5 of ±X,
            // ±Y or ±Z decides, and that normal is used as it is, sign included.
            foreach (var point in closedPoints)
            {
                var probeDistance = val;
                // Probes along the picked face's normal, starting at val and stepping by 10, until
                // a mesh point lies within 1.0 of the probe. For example, val 3 tries 3, 13, 23
                // and so on.
                while (mesh.ClosestMeshPoint(point + (Vector3d)mesh.FaceNormals[faceIndex] * probeDistance, 1.0) == null)
                    probeDistance += 10.0;

                // Uses the same distance as the loop's last try, so this call finds the point the
                // loop found.
                var closestMeshPoint = mesh.ClosestMeshPoint(point + (Vector3d)mesh.FaceNormals[faceIndex] * probeDistance, 1.0);
                Vector3d faceNormal = mesh.FaceNormals[closestMeshPoint.FaceIndex];
                var vectorX = new Vector3d(1.0, 0.0, 0.0);
                var vectorY = new Vector3d(0.0, 1.0, 0.0);
                var vectorZ = new Vector3d(0.0, 0.0, 1.0);

                var dotX = faceNormal * vectorX;
                var dotY = faceNormal * vectorY;
                var dotZ = faceNormal * vectorZ;
                var deviationX = Math.Abs(Math.Abs(dotX) - 1.0);
                var deviationY = Math.Abs(Math.Abs(dotY) - 1.0);
                var deviationZ = Math.Abs(Math.Abs(dotZ) - 1.0);

                if (deviationX < 1E-05)
                {
                    alignedNormal = faceNormal;
                    break;
                }

                if (deviationY < 1E-05)
                {
                    alignedNormal = faceNormal;
                    break;
                }

                if (deviationZ < 1E-05)
                {
                    alignedNormal = faceNormal;
                    break;
                }
            }

            // 如果没有找到轴对齐的法线，使用面的法线
            if (!alignedNormal.IsValid)
            {
                // Fallback when no probe met an axis-aligned normal.
                alignedNormal = mesh.FaceNormals[faceIndex];
            }

            // 创建一个投影平面
            var origin = new Point3d(closedPoints[0] + alignedNormal * val);
            // The plane sits val beyond the first outline point along the chosen normal, facing
            // along that normal.
            var projectionPlane = new Plane(origin, alignedNormal);

            // 在投影平面上偏移曲线
            double offsetDistance = 0.01;

            // Offset distances grow from 0.01 in steps of 0.01, and the first one that yields
            // exactly one curve wins. Past about 0.3, the curves from the last attempt are
            // returned as they are, which may be several curves or none.
            while (true)
            {
                // A null result from Offset counts as no curves. The tolerance comes from the
                // active document.
                var offsetCurves = closedCurve.Offset(projectionPlane, offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp) ?? new Curve[0];
                if (offsetCurves.Length == 1)
                    return offsetCurves.ToList();

                offsetDistance += 0.01;

                if (offsetDistance > 0.3)
                    return offsetCurves.ToList();
            }
        }

        /// <summary>
        /// 构建一个偏移的网格
        /// </summary>
        private Mesh BuildSubMesh(List<Curve> flattenedCurves, Plane flattenedPlane, double origHeight, double height, double space)
        {
            // Builds two one-face rectangles and returns them as one mesh, and an empty curve list
            // gives an empty mesh. For an invalid curve, the first rectangle spans X from −height
            // to 0 and Y from −height to height. Unless the plane is at the origin, it is also
            // shifted by −space/2 along world Y. For a valid curve, an origin plane matching one
            // of three fixed orientations gets that same span on a fixed plane, and any other
            // plane gets −height/2 to height on both axes.
            var mesh = new Mesh();

            if (flattenedCurves.Count == 0)
                return mesh;

            foreach (var crv in flattenedCurves)
            {
                var currentMatMesh = new Mesh(); // 在扩展之前就创建，用于处理侧面

                // ================================================================
                // 第一步：创建原始平面的大小网格
                // ================================================================
                Mesh firstQuad;

                // 判断曲线有效性
                if (!crv.IsValid)
                {
                    // crv 无效 - 基于平面矩形创建网格
                    // 如果平面位于世界原点，处理特殊情况
                    if (Point3d.Origin.EpsilonEquals(flattenedPlane.Origin, 1E-07))
                    {
                        firstQuad = Mesh.CreateFromPlane(flattenedPlane, new Interval(-height, 0.0), new Interval(-height, height), 1, 1);
                    }
                    else
                    {
                        // Example: space 33 shifts the rectangle's origin 16.5 along −Y.
                        var plane = new Plane(flattenedPlane.Origin - Vector3d.YAxis * space * 0.5, flattenedPlane.XAxis, flattenedPlane.YAxis);
                        firstQuad = Mesh.CreateFromPlane(plane, new Interval(-height, 0.0), new Interval(-height, height), 1, 1);
                    }
                }
                else
                {
                    // crv 有效 - 根据平面是否为世界坐标平面执行不同逻辑
                    if (flattenedPlane.Origin.EpsilonEquals(Point3d.Origin, RhinoMath.ZeroTolerance) &&
                        flattenedPlane.XAxis.EpsilonEquals(Vector3d.XAxis, RhinoMath.ZeroTolerance) &&
                        flattenedPlane.YAxis.EpsilonEquals(Vector3d.YAxis, RhinoMath.ZeroTolerance) &&
                        flattenedPlane.ZAxis.EpsilonEquals(Vector3d.ZAxis, RhinoMath.ZeroTolerance))
                    {
                        firstQuad = Mesh.CreateFromPlane(Plane.WorldXY, new Interval(-height, 0.0), new Interval(-height, height), 1, 1);
                    }
                    else if (flattenedPlane.Origin.EpsilonEquals(Point3d.Origin, RhinoMath.ZeroTolerance) &&
                             flattenedPlane.XAxis.EpsilonEquals(Vector3d.YAxis, RhinoMath.ZeroTolerance) &&
                             flattenedPlane.YAxis.EpsilonEquals(Vector3d.ZAxis, RhinoMath.ZeroTolerance) &&
                             flattenedPlane.ZAxis.EpsilonEquals(Vector3d.XAxis, RhinoMath.ZeroTolerance))
                    {
                        // Matches an origin plane whose axes run Y, Z, X and builds on WorldZX.
                        firstQuad = Mesh.CreateFromPlane(Plane.WorldZX, new Interval(-height, 0.0), new Interval(-height, height), 1, 1);
                    }
                    else if (flattenedPlane.Origin.EpsilonEquals(Point3d.Origin, RhinoMath.ZeroTolerance) &&
                             flattenedPlane.XAxis.EpsilonEquals(Vector3d.XAxis, RhinoMath.ZeroTolerance) &&
                             flattenedPlane.YAxis.EpsilonEquals(-Vector3d.ZAxis, RhinoMath.ZeroTolerance) &&
                             flattenedPlane.ZAxis.EpsilonEquals(Vector3d.YAxis, RhinoMath.ZeroTolerance))
                    {
                        // Matches axes X, −Z, Y and builds on the plane spanned by X and −Z.
                        firstQuad = Mesh.CreateFromPlane(new Plane(Point3d.Origin, Vector3d.XAxis, -Vector3d.ZAxis), new Interval(-height, 0.0), new Interval(-height, height), 1, 1);
                    }
                    else
                    {
                        // 其他情况基于平面构建矩形
                        var plane = new Plane(flattenedPlane.Origin, flattenedPlane.XAxis, flattenedPlane.YAxis);
                        // Example: height 3 gives a 4.5 × 4.5 square running from −1.5 to 3 on
                        // each axis.
                        firstQuad = Mesh.CreateFromPlane(plane, new Interval(-height / 2, height), new Interval(-height / 2, height), 1, 1);
                    }
                }

                firstQuad.Compact();
                // Compact drops unused vertices. Flip reverses the first quad's vertex normals,
                // face normals and winding, so it faces away from the unflipped second quad.
                firstQuad.Flip(true, true, true);

                // 附加 firstQuad 到 currentMatMesh
                currentMatMesh.Append(firstQuad);

                // ================================================================
                // 第二步：创建扩展平面的大小网格（朝向方向延伸）
                // ================================================================
                Mesh secondQuad;

                // 基于平面构建扩展网格
                var extendedPlane = new Plane(flattenedPlane.Origin, flattenedPlane.XAxis, flattenedPlane.YAxis);
                // Always built on flattenedPlane with the −height/2 to height span, whichever
                // branch built the first quad.
                secondQuad = Mesh.CreateFromPlane(extendedPlane, new Interval(-height / 2, height), new Interval(-height / 2, height), 1, 1);

                // 附加 secondQuad 到 currentMatMesh
                currentMatMesh.Append(secondQuad);

                // 最终处理
                // Returns during the first pass, so the result depends only on the first curve and
                // holds the two quads built above.
                return currentMatMesh;
            }

            return mesh;
        }

        /// <summary>
        /// Averages vertices A, B, C and D. A triangle stores D equal to C, so C counts twice in
        /// its center.
        /// </summary>
        private static Point3d GetFaceCenter(Mesh mesh, MeshFace face)
        {
            var point = new Point3d(0.0, 0.0, 0.0);
            foreach (var index in GetQuadIndices(face))
                point += (Vector3d)(Point3d)mesh.Vertices[index];

            return point / 4.0;
        }

        private static IEnumerable<int> GetQuadIndices(MeshFace face)
        {
            // Yields A, B, C, D in that order. With j held in 0–3 the default case is never
            // reached.
            for (var j = 0; j < 4; j++)
            {
                int index;
                switch (j)
                {
                    case 0:
                        index = face.A;
                        break;
                    case 1:
                        index = face.B;
                        break;
                    case 2:
                        index = face.C;
                        break;
                    case 3:
                        index = face.D;
                        break;
                    default:
                        index = 0;
                        break;
                }
                yield return index;
            }
        }

        /// <summary>
        /// Appends in enumeration order, and an empty input gives an empty mesh.
        /// </summary>
        private static Mesh MergeMeshes(IEnumerable<Mesh> meshes)
        {
            var mesh = new Mesh();
            foreach (var value in meshes)
                mesh.Append(value);

            return mesh;
        }

        private static void FlipMeshNormals(Mesh mesh)
        {
            // Flips vertex normals, face normals and face winding together.
            mesh.Flip(true, true, true);
        }

        /// <summary>
        /// Shifts every vertex along world Z only, whatever the face normals. The offset is cast to
        /// float before it is added, and vertex normals are recomputed afterwards.
        /// </summary>
        private static void OffsetMeshVertices(Mesh mesh, double offsetHeight)
        {
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                float newX = mesh.Vertices[i].X;
                float newY = mesh.Vertices[i].Y;
                float newZ = mesh.Vertices[i].Z + (float)offsetHeight;
                mesh.Vertices.SetVertex(i, new Point3f(newX, newY, newZ));
            }
            mesh.Normals.ComputeNormals();
        }

        /// <summary>
        /// 展平 Brep 推拉（单物体）
        /// </summary>
        protected CommandEdit ApplyBrepPushPull(RhinoDoc doc, ObjectData data)
        {
            if (data.Brep == null)
                return null;

            // Edits happen on a copy, so each early null return leaves the document's brep as it
            // was.
            var brep = data.Brep.DuplicateBrep();

            // 如果选择了子对象（面），只处理该面
            if (data.IsSubObjectSelection)
            {
                // The face is read from the duplicate, so the picked component index must also be
                // valid there.
                var face = brep.Faces[data.FaceIndex];
                var sign = s_isTop ? 1.0 : -1.0;

                // moveOut follows s_isTop, not s_direction, and unionSpace is s_height only when
                // union is on. Example: Bottom with height 3 and union off passes unionSpace 0 and
                // moveOut false.
                brep = ExecuteBrepPushPull(brep, face, s_offset, s_height, s_union, s_union ? s_height : 0.0, sign >= 0.0);
                // A failed push-pull aborts without calling ReplaceObjectGeometry.
                if (brep == null)
                    return null;
            }
            else
            {
                // 整个 Brep，对所有面进行相同的推拉操作
                var sign = s_isTop ? 1.0 : -1.0;

                // Each pass reads its face from the brep the previous pass returned, so the face
                // count and indices can change while the loop runs.
                for (var i = 0; i < brep.Faces.Count; i++)
                {
                    var face = brep.Faces[i];
                    brep = ExecuteBrepPushPull(brep, face, s_offset, s_height, s_union, s_union ? s_height : 0.0, sign >= 0.0);
                    if (brep == null)
                        return null;
                }
            }

            return ReplaceObjectGeometry(doc, data.ObjRef, brep);
        }

        /// <summary>对 Brep 执行推拉</summary>
        private Brep ExecuteBrepPushPull(Brep brep, BrepFace face, double offset, double height, bool union, double unionSpace, bool moveOut)
        {
            // This value is overwritten by ProcessBrepFace through its out parameter.
            var flattenedPlane = Plane.WorldXY;

            // The face is duplicated before use, and offset and height go to ProcessBrepFace. A
            // null or empty outline list ends the edit with null.
            var flattenedCurves = ProcessBrepFace(face.DuplicateFace(false), offset, height, out flattenedPlane);

            if (flattenedCurves == null || !flattenedCurves.Any())
                return null;

            // 推拉操作
            Mesh subMesh;
            // Space is 10 × height plus unionSpace, e.g. 33 for height 3 with union on and 30 with
            // it off. Only the invalid-curve branch of BuildSubMesh reads it. BuildSubMesh
            // receives the plane of the picked face's outline.
            if (s_isTop)
            {
                // 朝上的推拉
                subMesh = BuildSubMesh(flattenedCurves, flattenedPlane, height, height, 10.0 * height + unionSpace);
            }
            else
            {
                // 朝下的推拉
                subMesh = BuildSubMesh(flattenedCurves, flattenedPlane, -height, height, 10.0 * height + unionSpace);
            }

            // 计算网格中心点
            var sumX = 0.0;
            var sumY = 0.0;
            var sumZ = 0.0;
            // With a non-empty outline list, BuildSubMesh returns two one-face quads of four
            // vertices each, so count is 8.
            var count = subMesh.Vertices.Count;

            // 遍历所有顶点，计算总和
            for (var i = 0; i < count; ++i)
            {
                var vertex = subMesh.Vertices[i];
                sumX += vertex.X;
                sumY += vertex.Y;
                sumZ += vertex.Z;
            }

            // Example: height 3 lifts the mesh 1.5 along world Z, while centerZ, taken before the
            // lift, is raised by only 0.75.
            var spaceGap = height * 0.5;

            // 计算中心点
            var centerX = sumX / count;
            var centerY = sumY / count;
            var centerZ = sumZ / count;

            centerZ += 0.5 * spaceGap;
            var transform = Rhino.Geometry.Transform.Translation(new Vector3d(0.0, 0.0, spaceGap));
            subMesh.Transform(transform);

            // 添加候选x轴
            var candidateX = new Vector3d[6];
            // Of these candidates, only candidateX[3] (−Y) is used, as the normal of the retry
            // plane.
            candidateX[0] = new Vector3d(1.0, 0.0, 0.0);  // X+
            candidateX[1] = new Vector3d(-1.0, 0.0, 0.0); // X-
            candidateX[2] = new Vector3d(0.0, 1.0, 0.0);  // Y+
            candidateX[3] = new Vector3d(0.0, -1.0, 0.0); // Y-
            candidateX[4] = new Vector3d(0.0, 0.0, 1.0);  // Z+
            candidateX[5] = new Vector3d(0.0, 0.0, -1.0); //Z-
            // The plane's origin sits 3 units along +X from the vertex average, and its normal is
            // along X.
            var plane = new Plane(new Point3d(centerX + 3.0, centerY, centerZ), Vector3d.XAxis);

            // A copy of the lifted mesh becomes a brep. Its first face supplies the NURBS surface
            // below, and the brep itself is the other operand of the boolean differences.
            var meshBrep = Brep.CreateFromMesh(subMesh.DuplicateMesh(), false);

            Brep newBrep = new Brep();

            // Runs at most two passes. If the axis check fails, the retry puts the plane at the
            // world origin, where the origin check forces XAxis, and that pass ends at the break.
            while (true)
            {

                var direction = new Vector3d[3];
                direction[0] = new Vector3d(-5.0, 0.0, 0.0);
                direction[1] = new Vector3d(0.0, 0.0, 0.0);
                direction[2] = new Vector3d(5.0, 0.0, 0.0);

                var leftPoint = direction[0] + plane.Origin;
                var centrePoint = new Point3d(direction[1] + plane.Origin);
                var rightPoint = direction[2] + plane.Origin;

                // 转换 Brep 为 NurbsSurface 进行控制点处理
                var nurbs = meshBrep.Faces[0].ToNurbsSurface();

                // 准备编辑控制点：创建可编辑的点网格 controlPoints
                var controlPoints = new Point3d[3, 3];
                // Row 0 is overwritten below once the axis check passes.
                controlPoints[0, 0] = leftPoint;
                controlPoints[0, 1] = centrePoint;
                controlPoints[0, 2] = rightPoint;

                // 通过网格位置推断正单位向量
                var start = plane.Origin;
                var axis = new Vector3d(0.0, 0.0, 0.0);
                // Looks for a control point exactly equal to plane.Origin. When none matches,
                // start and axis keep their defaults.
                for (var i = 0; i < nurbs.Points.CountU; i++)
                {
                    for (var j = 0; j < nurbs.Points.CountV; j++)
                    {
                        if (nurbs.Points.GetControlPoint(i, j).Location == plane.Origin)
                        {
                            ControlPoint controlPoint = nurbs.Points.GetControlPoint(i, j);
                            Point3d location = controlPoint.Location;
                            start = new Point3d(location.X, location.Y, location.Z);
                            axis = plane.Origin - start;
                            axis.Unitize();
                        }
                    }
                }

                // 若上一步未命中基准点，强制横轴方向为 XAxis
                if (plane.Origin.EpsilonEquals(Point3d.Origin, RhinoMath.ZeroTolerance))
                    axis = Vector3d.XAxis;

                // 如果 A 到原点数值不合理，切换候选轴并重试
                if (axis.X != 1.0 && axis.X != -1.0)
                {
                    plane = new Plane(Point3d.Origin, candidateX[3]);
                    continue;
                }

                // 扩展 X 方向控制点
                axis *= 5.0;
                // The two passes fill rows 0 and 1 with start ±5 along the axis, mirrored by the
                // sign flip, and row 2 stays at the origin. Example: with start at the origin and
                // axis X, row 0 is (5,0,0), (0,0,0), (−5,0,0) and row 1 is (−5,0,0), (0,0,0),
                // (5,0,0).
                for (var i = 0; i < 2; i++)
                {
                    controlPoints[i, 0] = start + (Vector3d)Point3d.Origin + axis;
                    controlPoints[i, 1] = new Point3d(start + (Vector3d)Point3d.Origin);
                    controlPoints[i, 2] = start + (Vector3d)Point3d.Origin - axis;
                    axis = Vector3d.Zero - axis;
                }

                // 将控制点填充到 NURBS 并转换为 B-rep
                for (var i = 0; i < nurbs.Points.CountU; i++)
                {
                    // The fill uses the surface's own control-point counts as indices into a 3 × 3
                    // array, so the surface may have at most three control points each way.
                    for (var j = 0; j < nurbs.Points.CountV; j++)
                    {
                        nurbs.Points.SetPoint(i, j, controlPoints[i, j]);
                    }
                }

                newBrep = nurbs.ToBrep();

                // The order of the difference follows the sign of the first control point's X. The
                // outward case then takes a second difference against meshBrep. A failed boolean gives
                // null, which ends the edit.
                if (moveOut)
                {
                    // With start at the world origin the first control point is (5,0,0), so this
                    // test takes the second branch.
                    if (nurbs.Points.GetControlPoint(0, 0).Location.X < 0.0)
                    {
                        newBrep = Brep.CreateBooleanDifference(meshBrep, newBrep, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)?.FirstOrDefault();
                    }
                    else
                    {
                        newBrep = Brep.CreateBooleanDifference(newBrep, meshBrep, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)?.FirstOrDefault();
                    }

                    newBrep = Brep.CreateBooleanDifference(meshBrep, newBrep, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)?.FirstOrDefault();
                }
                else
                {
                    if (nurbs.Points.GetControlPoint(0, 0).Location.X < 0.0)
                    {
                        newBrep = Brep.CreateBooleanDifference(meshBrep, newBrep, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)?.FirstOrDefault();
                    }
                    else
                    {
                        newBrep = Brep.CreateBooleanDifference(newBrep, meshBrep, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)?.FirstOrDefault();
                    }

                }

                break;

            }

            // Null when a boolean difference returned nothing.
            return newBrep;
        }

        /// <summary>
        /// Holds what a push-pull changed so that Undo can reverse it: an added object to delete
        /// and a replaced object to restore from PreviousGeometry. Undo returns false only for a
        /// null doc, or when an added object still exists and can't be deleted. In every other case
        /// it redraws and returns true, whether or not a restore ran.
        /// </summary>
        protected sealed class CommandEdit
        {
            public Guid AddedObjectId { get; set; }
            public Guid ReplacedObjectId { get; set; }
            public GeometryBase PreviousGeometry { get; set; }

            public bool Undo(RhinoDoc doc)
            {
                if (doc == null)
                    return false;

                if (AddedObjectId != Guid.Empty && doc.Objects.FindId(AddedObjectId) != null && !doc.Objects.Delete(AddedObjectId, true, false))
                    return false;

                // The replaced object is restored only when both its Id and the previous geometry
                // are set.
                if (ReplacedObjectId != Guid.Empty && PreviousGeometry != null && doc.Objects.Replace(ReplacedObjectId, PreviousGeometry, true))
                {
                    doc.Views.Redraw();
                    return true;
                }

                doc.Views.Redraw();
                return true;
            }
        }

        /// <summary>
        /// Mesh2 and Brep2 mark a picked mesh face and a picked brep face. None covers cancels and
        /// whole-object picks.
        /// </summary>
        private enum SelectionMode
        {
            None = 0,
            Mesh2 = 1,
            Brep2 = 2,
        }
    }
}
