/*
 * Runs the base command's push-pull on several picked faces at once. Parameters come from the
 * shared static fields through GetCommandParameters. Each selected reference is then turned into
 * an ObjectData and sent to the mesh or brep path in turn. References that are not a mesh face or
 * a brep face are skipped, and an exception in any object stops the rest.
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
    /// pOffsetPushPullMul - 多物体处理
    /// </summary>
    public class pOffsetPushPullMul : pOffsetPushPull
    {

        public pOffsetPushPullMul()
        {
            Instance = this;
        }

        public static pOffsetPushPullMul Instance { get; private set; }

        public override string EnglishName => "_pOffsetPushPullMul";

        /// <summary>
        /// 命令执行逻辑
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // The same parameter step as the single-object command, so settings changed here
                // are what that command sees next.
                if (!GetCommandParameters())
                    return Result.Failure;

                // The mode only separates None from a selection; Single and Multiple are handled
                // alike.
                var selectionMode = GetTargetObjectData(out List<ObjRef> objRefs);
                if (selectionMode == ObjectSelectionMode.None || objRefs == null)
                    return Result.Cancel;

                foreach (var objRef in objRefs)
                {
                    var data = CreateObjectData(objRef);
                    // Picks that are not faces give null and are skipped without a message.
                    if (data == null)
                        continue;

                    if (data.IsMesh)
                    {
                        ApplyMeshPushPull(doc, data);
                    }
                    else
                    {
                        ApplyBrepPushPull(doc, data);
                    }
                }

                doc.Views.Redraw();
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"pOffsetPushPullMul: 执行时发生错误：{ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// 获取目标物件
        /// </summary>
        private ObjectSelectionMode GetTargetObjectData(out List<ObjRef> objRefs)
        {
            objRefs = null;

            var go = new GetObject();
            go.SetCommandPrompt("选择要推拉或飘式Fuzan的对象");
            go.GeometryFilter = ObjectType.PointSet | ObjectType.Curve | ObjectType.MeshFace | ObjectType.Surface;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // DisablePreSelect after EnablePreSelect leaves only post-selection, so objects
            // already selected are not used.
            go.DisablePreSelect();
            go.GroupSelect = false;
            // Sub-object selection lets single faces of polysurfaces and meshes be picked, and
            // those are the only picks CreateObjectData accepts.
            go.SubObjectSelect = true;
            go.AlreadySelectedObjectSelect = false;
            go.AcceptNothing(true);

            // The loop body returns on its first pass.
            while (true)
            {
                // Requires at least one object, with no upper limit. Pressing Enter with nothing
                // picked returns Nothing, which ends as None.
                var result = go.GetMultiple(1, 0);
                if (result == GetResult.Cancel)
                    return ObjectSelectionMode.None;

                if (result == GetResult.Nothing)
                    return ObjectSelectionMode.None;

                objRefs = go.Objects().ToList();

                return objRefs.Count > 1 ? ObjectSelectionMode.Multiple : ObjectSelectionMode.Single;
            }
        }

        /// <summary>
        /// 根据对象引用创建推拉数据
        /// </summary>
        private ObjectData CreateObjectData(ObjRef objRef)
        {
            // Uses the same face-only rule as the single-object selection. A mesh needs a MeshFace
            // component and a brep a BrepFace, or the result is null; curves and point sets always
            // give null.
            var dataItem = new ObjectData();
            dataItem.ObjRef = objRef;

            var mesh = objRef.Mesh();
            if (mesh != null)
            {
                dataItem.Mesh = mesh;

                // 如果选择了子对象（面），记录面索引
                if (objRef.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.MeshFace)
                {
                    dataItem.FaceIndex = objRef.GeometryComponentIndex.Index;
                    return dataItem;
                }
                return null;
            }

            var brep = objRef.Brep();
            if (brep != null)
            {
                dataItem.Brep = brep;

                // 如果选择了子对象（面），记录面索引
                if (objRef.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace)
                {
                    dataItem.FaceIndex = objRef.GeometryComponentIndex.Index;
                    return dataItem;
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// Single versus Multiple depends only on how many references were picked.
        /// </summary>
        private enum ObjectSelectionMode
        {
            None = 0,
            Single = 1,
            Multiple = 2,
        }
    }
}
