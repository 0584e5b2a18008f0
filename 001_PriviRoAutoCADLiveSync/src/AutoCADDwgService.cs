/*
 * Moves drawing content between DWG files and AutoCAD databases for a sync task. ExportSelection
 * writes selected objects to payload.dwg in a per-task outgoing directory.
 * ImportIntoCurrentDocument checks a received DWG's size and optional SHA-256 against the task,
 * copies its model space into a new uniquely named block, and inserts one reference to that block
 * in the active document, scaled between the two drawings' insertion units. FocusImportedRoot then
 * selects that reference and zooms the current view to it, using ZoomToBounds; UniqueBlockName and
 * the unit helpers support the import.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace PriviRo.AutoCADLiveSync
{
    internal static class AutoCADDwgService
    {
        /// <summary>
        /// Returns the path of the written DWG. A null database or an empty selection throws before
        /// any task directory or file is created.
        /// </summary>
        public static string ExportSelection(Database source, ObjectIdCollection selection, string taskId)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (selection == null || selection.Count == 0) throw new InvalidOperationException("没有选择可导出的 AutoCAD 对象。");
            string path = Path.Combine(LiveSyncPaths.CreateOutgoingTaskDirectory(taskId), "payload.dwg");
            // Removes a leftover file from an earlier export with the same task id, so the check
            // after saving only sees this export's output.
            if (File.Exists(path)) File.Delete(path);
            // Wblock copies the selection into a new in-memory database with the origin as base
            // point, so coordinates keep their source values; the database is disposed once it is
            // saved.
            using (var exportDatabase = source.Wblock(selection, Point3d.Origin))
            {
                // Copying the insertion units makes the payload carry the source drawing's units,
                // which the importing side uses to compute its scale.
                exportDatabase.Insunits = source.Insunits;
                exportDatabase.SaveAs(path, DwgVersion.AC1027);
            }
            // A missing or zero-byte file after SaveAs is treated as a failed export and is not
            // handed to the receiver.
            if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new IOException("AutoCAD 未生成有效的 DWG 中间文件。");
            return path;
        }

        /// <summary>
        /// Returns the ObjectId of the inserted block reference, which the caller passes to
        /// FocusImportedRoot; an active document is required.
        /// </summary>
        public static ObjectId ImportIntoCurrentDocument(SyncTask task)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) throw new InvalidOperationException("没有活动的 AutoCAD 文档。");
            if (!File.Exists(task.FilePath)) throw new FileNotFoundException("DWG 文件不存在。", task.FilePath);
            // The size must match exactly. The hash is compared only when the task carries one,
            // ignoring letter case.
            if (new FileInfo(task.FilePath).Length != task.FileSize) throw new IOException("DWG 文件大小已变化。");
            if (!string.IsNullOrWhiteSpace(task.FileHash) && !string.Equals(LiveSyncPaths.Sha256(task.FilePath), task.FileHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("DWG 文件哈希已变化。");
            ObjectId targetId = ObjectId.Null;
            // The database has no default drawing and no document, so it holds only what the file
            // contains.
            using (var source = new Database(false, true))
            {
                source.ReadDwgFile(task.FilePath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                // CloseInput(true) loads the whole file and releases it, so the payload can be
                // deleted afterwards without this database holding it open.
                source.CloseInput(true);
                var sourceIds = new ObjectIdCollection();
                using (Transaction readTransaction = source.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)readTransaction.GetObject(source.BlockTableId, OpenMode.ForRead);
                    var modelSpace = (BlockTableRecord)readTransaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    foreach (ObjectId id in modelSpace) sourceIds.Add(id);
                    // An empty model space is rejected before the document is locked or any block
                    // is created.
                    if (sourceIds.Count == 0) throw new InvalidOperationException("DWG 中没有可导入的模型空间实体。");
                    // Writing to the active drawing needs the document lock. The read transaction
                    // on the side database stays open during the write, so the source entities
                    // remain accessible while they are cloned.
                    using (document.LockDocument())
                    using (Transaction writeTransaction = document.Database.TransactionManager.StartTransaction())
                    {
                        var targetTable = (BlockTable)writeTransaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                        // The name comes from the task id; importing the same task again gives a
                        // suffixed name instead of a collision.
                        string blockName = UniqueBlockName(targetTable, "RhinoToAutoCAD_" + task.TaskId + "_All");
                        targetTable.UpgradeOpen();
                        var definition = new BlockTableRecord { Name = blockName, Origin = Point3d.Origin };
                        ObjectId definitionId = targetTable.Add(definition);
                        writeTransaction.AddNewlyCreatedDBObject(definition, true);
                        var map = new IdMapping();
                        // Clones every model-space entity into the new block definition.
                        // DuplicateRecordCloning.Ignore keeps existing target records with the
                        // same name, such as layers, and does not overwrite them.
                        source.WblockCloneObjects(sourceIds, definitionId, map, DuplicateRecordCloning.Ignore, false);
                        var targetModelSpace = (BlockTableRecord)writeTransaction.GetObject(targetTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                        var reference = new BlockReference(Point3d.Origin, definitionId);
                        // For example, an Inches payload imported into a Millimeters drawing gives
                        // 0.0254 / 0.001 = 25.4, a uniform scale of 25.4.
                        double unitScale = UnitScale(source.Insunits.ToString(), document.Database.Insunits.ToString());
                        // Scale factors are set only when the ratio differs from 1 by more than a
                        // tiny tolerance.
                        if (Math.Abs(unitScale - 1.0) > 1.0e-12) reference.ScaleFactors = new Scale3d(unitScale);
                        targetModelSpace.AppendEntity(reference);
                        writeTransaction.AddNewlyCreatedDBObject(reference, true);
                        targetId = reference.ObjectId;
                        writeTransaction.Commit();
                    }
                    readTransaction.Commit();
                }
            }
            document.Editor.Regen();
            return targetId;
        }

        /// <summary>
        /// Does nothing if the id is null, invalid or erased, if no document is active, or if the
        /// object is not an entity.
        /// </summary>
        public static void FocusImportedRoot(ObjectId rootId)
        {
            if (rootId.IsNull || !rootId.IsValid || rootId.IsErased) return;
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            Extents3d worldBounds;
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                var root = transaction.GetObject(rootId, OpenMode.ForRead, false) as Entity;
                if (root == null) return;
                // The bounds are read under the lock; selecting and zooming happen after the
                // transaction commits.
                worldBounds = root.GeometricExtents;
                transaction.Commit();
            }
            document.Editor.SetImpliedSelection(new[] { rootId });
            // A factor of 1.1 leaves a 10 percent margin around the entity.
            ZoomToBounds(document.Editor, worldBounds, 1.1);
            document.Editor.Regen();
        }

        /// <summary>
        /// Fits the current view to world-space bounds while keeping its direction, target and
        /// twist; only width, height and center change.
        /// </summary>
        private static void ZoomToBounds(Editor editor, Extents3d worldBounds, double marginFactor)
        {
            using (ViewTableRecord view = editor.GetCurrentView())
            {
                // Builds the eye-to-world transform from view direction, target and twist, then
                // inverts it so the bounds can be expressed in view coordinates, where X and Y are
                // the screen axes.
                Matrix3d worldToEye = Matrix3d.PlaneToWorld(view.ViewDirection);
                worldToEye = Matrix3d.Displacement(view.Target - Point3d.Origin) * worldToEye;
                worldToEye = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * worldToEye;
                worldToEye = worldToEye.Inverse();

                Extents3d eyeBounds = worldBounds;
                eyeBounds.TransformBy(worldToEye);
                // Floored at 1e-9 so that flat or point-sized extents never cause a division by
                // zero.
                double width = Math.Max(eyeBounds.MaxPoint.X - eyeBounds.MinPoint.X, 0.000000001);
                double height = Math.Max(eyeBounds.MaxPoint.Y - eyeBounds.MinPoint.Y, 0.000000001);
                double viewportAspect = view.Width / Math.Max(view.Height, 0.000000001);
                // Grows the shorter side to match the viewport's aspect ratio. For example, bounds
                // of 200 by 50 in a viewport with aspect 2 give 4 > 2, so height becomes 100, and
                // with the 1.1 margin the view is 220 by 110.
                if (width / height > viewportAspect) height = width / viewportAspect;
                else width = height * viewportAspect;
                view.Width = width * marginFactor;
                view.Height = height * marginFactor;
                view.CenterPoint = new Point2d(
                    (eyeBounds.MinPoint.X + eyeBounds.MaxPoint.X) / 2.0,
                    (eyeBounds.MinPoint.Y + eyeBounds.MaxPoint.Y) / 2.0);
                editor.SetCurrentView(view);
            }
        }

        private static string UniqueBlockName(BlockTable table, string proposed)
        {
            string name = proposed;
            int suffix = 1;
            while (table.Has(name)) name = proposed + "_" + suffix++;
            return name;
        }

        /// <summary>
        /// Returns the factor that converts lengths from the source unit to the target unit. If
        /// either unit is unknown, the result is 1.0 and no scaling is applied.
        /// </summary>
        private static double UnitScale(string sourceUnit, string targetUnit)
        {
            double source = UnitInMeters(sourceUnit);
            double target = UnitInMeters(targetUnit);
            return source > 0 && target > 0 ? source / target : 1.0;
        }

        private static double UnitInMeters(string unit)
        {
            // Matches unit enum names such as Millimeters in any letter case; a null name is
            // treated as empty.
            switch ((unit ?? string.Empty).ToLowerInvariant())
            {
                case "inches": return 0.0254;
                case "feet": return 0.3048;
                case "miles": return 1609.344;
                case "millimeters": return 0.001;
                case "centimeters": return 0.01;
                case "meters": return 1.0;
                case "kilometers": return 1000.0;
                case "microinches": return 0.0000000254;
                case "mils": return 0.0000254;
                case "yards": return 0.9144;
                case "angstroms": return 0.0000000001;
                case "nanometers": return 0.000000001;
                case "microns": return 0.000001;
                case "decimeters": return 0.1;
                case "decameters": return 10;
                case "hectometers": return 100;
                case "gigameters": return 1000000000;
                case "astronomicalunits": return 149597870700;
                case "lightyears": return 9460730472580800;
                case "parsecs": return 30856775814913670;
                // Any unrecognised name, including Undefined, returns 0, which UnitScale treats as
                // unknown.
                default: return 0;
            }
        }
    }
}
