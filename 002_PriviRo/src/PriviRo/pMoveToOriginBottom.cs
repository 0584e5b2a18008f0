/*
 * Moves each picked part so that the center of its bounding-box footprint sits on the world origin
 * in X and Y and its lowest point sits on Z = 0. Each object is translated on its own; a failed
 * transform is reported and the loop goes on.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;

namespace PriviRo
{
    /// <summary>
    /// pMoveToOriginBottom - 物体底部对齐原点
    /// 批量将物体的底部中心移动到世界 XYZ 原点 (0,0,0)
    /// </summary>
    public class pMoveToOriginBottom : Command
    {
        public pMoveToOriginBottom()
        {
            Instance = this;
        }

        public static pMoveToOriginBottom Instance { get; private set; }

        public override string EnglishName => "_pMoveToOriginBottom";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                using (var objectPicker = new PartsPickTool())
                {
                    var result = objectPicker.Pick();

                    if (result == GetResult.Cancel)
                        return Result.Cancel;

                    if (result != GetResult.Object)
                        return Result.Failure;

                    if (objectPicker.PickedPartObjects.Count == 0)
                        return Result.Nothing;

                    foreach (var item in objectPicker.PickedPartObjects)
                    {
                        var pickedObject = item.RhinoObject;
                        var geometry = pickedObject.Geometry;
                        var box = geometry.GetBoundingBox(true);
                        double minX = box.Min.X, minZ = box.Min.Z, minY = box.Min.Y;
                        double maxX = box.Max.X, maxY = box.Max.Y;
                        // The Z component already holds −minZ, so it is applied without negation
                        // below. Example: the box (2,4,1)–(6,8,5) gives offset (4,6,−1) and
                        // translation (−4,−6,−1), which puts its bottom at Z 0.
                        var offset = new Point3d((minX + maxX) * 0.5, (minY + maxY) * 0.5 , - minZ);

                        // Transform with deleteOriginal set replaces the object, and an empty Guid
                        // means the move failed.
                        if (doc.Objects.Transform(pickedObject.Id, Transform.Translation(-offset.X, -offset.Y, offset.Z), true) != Guid.Empty)
                        {
                        }
                        else
                        {
                            RhinoApp.WriteLine($"pMoveToOriginBottom: 无法移动 {pickedObject.Id}。");
                        }
                    }
                }

                // The redraw and the completion message run once after all objects, even if some
                // moves failed.
                doc.Views.Redraw();
                RhinoApp.WriteLine($"pMoveToOriginBottom: 已经写完成底部归零任务。");
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"pMoveToOriginBottom: 执行时发生错误：{ex.Message}");
                return Result.Failure;
            }
        }
    }
}
