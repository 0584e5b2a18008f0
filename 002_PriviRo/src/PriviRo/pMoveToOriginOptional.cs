/*
 * Asks for one of seven alignment points, then moves each picked part so that this point of its
 * bounding box lands on the world origin. The option prompt comes first and the part pick second.
 * Pressing Enter at the prompt keeps the default, which is the center. AlignmentOptions, the
 * option indices collected from GetOption and the cases in GetOffsetByAlignment all share one
 * order, and that shared order is how a clicked option becomes a case number.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace PriviRo
{
    /// <summary>
    /// pMoveToOriginOptional - 可设置对齐位置
    /// 将物体从选中的位置点移动到世界 XYZ 原点 (0,0,0)
    /// </summary>
    public class pMoveToOriginOptional : Command
    {
        /// <summary>
        /// An entry's position in this array is the alignment index that GetOffsetByAlignment reads
        /// (0 Center to 6 Back). Reordering the array changes which point each label moves.
        /// </summary>
        private static readonly LocalizeStringPair[] AlignmentOptions =
        {
            new LocalizeStringPair("Center", "中心"),
            new LocalizeStringPair("Top", "顶部"),
            new LocalizeStringPair("Bottom", "底部"),
            new LocalizeStringPair("Left", "左侧"),
            new LocalizeStringPair("Right", "右侧"),
            new LocalizeStringPair("Front", "前侧"),
            new LocalizeStringPair("Back", "后侧"),
        };

        /// <summary>
        /// 默认对齐位置索引（0-6）
        /// </summary>
        private const int DefaultAlignmentIndex = 0; // 默认选中"中心"

        public pMoveToOriginOptional()
        {
            Instance = this;
        }

        public static pMoveToOriginOptional Instance { get; private set; }

        public override string EnglishName => "_pMoveToOriginOptional";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                var getOption = new GetOption();
                getOption.SetCommandPrompt("设置对齐位置");
                getOption.AcceptNothing(true);

                // AddOption returns Rhino's own option index, which need not equal i, so options
                // maps it back to the array position.
                var options = new int[AlignmentOptions.Length];
                for (var i = 0; i < AlignmentOptions.Length; i += 1)
                {
                    options[i] = getOption.AddOption(AlignmentOptions[i]);
                }

                var selectedIndex = DefaultAlignmentIndex;
                var hasSelection = false;
                // Created before the prompt and disposed when RunCommand returns, whichever path
                // it takes.
                using var picker = new PartsPickTool();

                // Only an Object result goes round the loop to prompt again. Clicking an option or
                // pressing Enter ends the loop, and every other result returns.
                while (true)
                {
                    GetResult optionResult = getOption.Get();

                    if (optionResult == GetResult.Option)
                    {
                        var selectedOption = getOption.Option();
                        if (selectedOption == null)
                            return Result.Failure;

                        // FindIndex turns the clicked option's index back into 0–6, and an unknown
                        // index fails the command.
                        selectedIndex = Array.FindIndex(options, option => option == selectedOption.Index);
                        if (selectedIndex < 0)
                            return Result.Failure;

                        hasSelection = true;
                        break;
                    }

                    if (optionResult == GetResult.Nothing)
                    {
                        hasSelection = true;
                        break;
                    }

                    if (optionResult != GetResult.Object)
                        return optionResult == GetResult.Cancel ? Result.Cancel : Result.Failure;
                }

                if (!hasSelection)
                    return Result.Cancel;

                var pickResult = picker.Pick();
                if (pickResult == GetResult.Cancel)
                    return Result.Cancel;
                if (pickResult != GetResult.Object)
                    return Result.Failure;

                if (picker.PickedPartObjects.Count <= 0)
                    return Result.Nothing;

                // Each object uses its own bounding box, so several picked parts each end with
                // their chosen point at the origin and may overlap.
                foreach (var item in picker.PickedPartObjects)
                {
                    var pickObj = item.RhinoObject;
                    var geometry = pickObj.Geometry;
                    var boundingBox = geometry.GetBoundingBox(true);
                    // Example: Top on the box (0,0,0)–(10,4,6) gives (5,2,6), so the object moves
                    // by (−5,−2,−6).
                    Point3d offset = GetOffsetByAlignment(boundingBox, selectedIndex);

                    if (doc.Objects.Transform(pickObj.Id, Transform.Translation(-offset.X, -offset.Y, -offset.Z), true) != Guid.Empty)
                    {
                        RhinoApp.WriteLine($"{pickObj.ObjectType} 已成功居中到原点!");
                    }
                    else
                    {
                        RhinoApp.WriteLine($"{pickObj.ObjectType} 移动失败!");
                    }
                }
                doc.Views.Redraw();

                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"pMoveToOriginOptional: 执行时发生错误：{ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Left and right take the X extremes, front and back the Y extremes, and top and bottom
        /// the Z extremes, with the other axes centered. An index outside 0–6 falls back to the
        /// center.
        /// </summary>
        private static Point3d GetOffsetByAlignment(BoundingBox bbox, int alignmentIndex)
        {
            var minX = bbox.Min.X;
            var minY = bbox.Min.Y;
            var minZ = bbox.Min.Z;
            var maxX = bbox.Max.X;
            var maxY = bbox.Max.Y;
            var maxZ = bbox.Max.Z;

            switch (alignmentIndex)
            {
                case 0: return new Point3d((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5); // 中心
                case 1: return new Point3d((minX + maxX) * 0.5, (minY + maxY) * 0.5, maxZ);                // 顶部
                case 2: return new Point3d((minX + maxX) * 0.5, (minY + maxY) * 0.5, minZ);                // 底部
                case 3: return new Point3d(minX, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);               // 左侧
                case 4: return new Point3d(maxX, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);               // 右侧
                case 5: return new Point3d((minX + maxX) * 0.5, minY, (minZ + maxZ) * 0.5);               // 前侧
                case 6: return new Point3d((minX + maxX) * 0.5, maxY, (minZ + maxZ) * 0.5);               // 后侧
                default: return new Point3d((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);
            }
        }
    }
}
