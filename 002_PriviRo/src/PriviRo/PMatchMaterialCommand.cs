/*
 * Assigns a material from the app database to each picked part whose name matches attachment
 * keywords. RunCommand opens the database into runDatabase, and
 * FetchDownloadedAttachmentsFromDataCenter and FindPartsSearchIndexFromAttachments both read that
 * field, so they must run only after it is set in the same run. Each object goes through a fixed
 * chain: it gathers the attachments owned by its Id or name, keeps and ranks those whose keywords
 * appear in its name, takes the first SearchIndex reachable from the ranked list, and then gets
 * the material that index names. A box texture mapping follows unless the object's source mappings
 * are kept. A static map is emptied whenever any Rhino document closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Markers;
using Newtonsoft.Json;
using PriviRo.AiRender.Core.Database;
using PriviRo.AiRender.Core.Models;
using PriviRo.AiRender.Providers;
using PriviRo.AiRender.UI;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace PriviRo
{
    /// <summary>
    /// pMatchMaterial - 匹配材质命令
    /// 根据Part的Part.Attachments所关联的数据找到最佳匹配的材质，并应用到Part对应的部件的所有渲染网格上
    /// </summary>
    public class PMatchMaterialCommand : Command
    {
        /// <summary>
        /// Emptied by OnCloseDocument whenever any document closes, whichever document that is.
        /// </summary>
        private static readonly Dictionary<uint, ObjectMaterialInfo> LastMaterialLinksByObject = new Dictionary<uint, ObjectMaterialInfo>();

        public override string EnglishName => "_PMatchMaterial";

        protected virtual bool TestMode => false;

        /// <summary>
        /// When a subclass returns true, ApplyMaterialToRenderMeshes leaves the existing texture
        /// mapping alone on objects that have texture channels.
        /// </summary>
        protected virtual bool UseSourceMappingCoordinates => false;

        /// <summary>
        /// The database this run opened, read once for all its objects.
        /// </summary>
        private AppDatabase runDatabase;

        /// <summary>
        /// A static constructor runs once per process, so the close handler is attached a single
        /// time however many command instances exist.
        /// </summary>
        static PMatchMaterialCommand()
        {
            RhinoDoc.CloseDocument += OnCloseDocument;
        }

        private static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            if (e == null || e.Document == null)
                return;

            LastMaterialLinksByObject.Clear();
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // Disposed on every exit path, including the early returns below.
                using (var objectPicker = new PartsPickTool())
                {
                    var result = objectPicker.Pick();

                    // Cancel maps to Result.Cancel. Any other non-object outcome is a failure, and
                    // a successful pick with no parts reports Nothing.
                    if (result == Rhino.Input.GetResult.Cancel)
                        return Result.Cancel;

                    if (result != Rhino.Input.GetResult.Object)
                        return Result.Failure;

                    if (objectPicker.PickedPartObjects.Count == 0)
                        return Result.Nothing;

                    {
                        // 获取数据库实例
                        var database = runDatabase = AppDatabaseProvider.TryGet();

                        // Without an initialized database nothing can be matched, so the run stops
                        // before asking the data center anything.
                        if (database == null || !database.IsInitialized)
                        {
                            RhinoApp.WriteLine("错误: 数据库尚未初始化");
                            return Result.Failure;
                        }

                        // 检查 background data center 的数据库版本
                        long dataCenterVersion = 0;
                        // A failure here leaves dataCenterVersion at 0, which skips the attachment
                        // query below. Every object then finds no attachments, and the command
                        // still returns Success without changing anything.
                        try
                        {
                            dataCenterVersion = PartUpdateService.Instance.GetDataCenterDatabaseVersion();
                            RhinoApp.WriteLine($"background data center 数据库版本: {dataCenterVersion}");
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"获取 background data center 版本失败: {ex.Message}");
                            RhinoApp.WriteLine("回退到本地数据库查询...");
                        }

                        // Both caches are created per run and keyed by object Id, so a part listed
                        // twice reuses its first lookup.
                        var attachmentCache = new Dictionary<Guid, List<UserDataLink>>();
                        var preferredNameCache = new Dictionary<Guid, string>();

                        // 查询下载中心的 Attachment 数据（按优先级扫描多个维度）
                        Dictionary<Guid, List<UserDataLink>> downloadedData = null;
                        // Only a positive version turns on the attachment query, and the
                        // attachments themselves are read from runDatabase. A failure inside the
                        // query is caught and treated like no data.
                        if (dataCenterVersion > 0)
                        {
                            try
                            {
                                downloadedData = FetchDownloadedAttachmentsFromDataCenter(objectPicker.PickedPartObjects, attachmentCache, preferredNameCache);

                                // Example: two objects with 3 and 1 links give Count 2 and a total
                                // of 4.
                                int totalAttachments = downloadedData.Values.Sum(l => l.Count);
                                RhinoApp.WriteLine($"从下载中心获取到 {downloadedData.Count} 个对象的 Attachment 数据，共 {totalAttachments} 条记录");
                            }
                            catch (Exception ex)
                            {
                                RhinoApp.WriteLine($"查询下载中心失败: {ex.Message}，将仅使用本地数据");
                                downloadedData = null;
                            }
                        }

                        // 逐个处理每个 pick 到的对象
                        for (int objIndex = 0; objIndex < objectPicker.PickedPartObjects.Count; objIndex++)
                        {
                            var pickedObj = objectPicker.PickedPartObjects[objIndex];
                            Guid objectId = pickedObj.ObjectId;

                            // An object missing from downloadedData gets null and is skipped. So
                            // does every object when the query was skipped or failed.
                            var attachments = downloadedData != null && downloadedData.TryGetValue(objectId, out var downloadedAttachments)
                                ? downloadedAttachments
                                : null;

                            if (attachments == null || attachments.Count == 0)
                                continue;

                            // 根据 keywords 匹配 Attachment
                            var attachmentCandidates = MatchAttachmentCandidatesByKeywords(pickedObj, attachments);

                            if (attachmentCandidates.Count == 0)
                                continue;

                            // 根据 Attachment 的 userData 关联的 Part 查 SearchIndex
                            var searchIndex = FindPartsSearchIndexFromAttachments(attachmentCandidates);

                            if (searchIndex == null)
                                continue;

                            // The database passed here is the same instance as runDatabase.
                            bool applied = ApplyMaterialToRenderMeshes(pickedObj, doc, database, searchIndex);

                            if (applied)
                            {
                                RhinoApp.WriteLine($"[{objIndex + 1}/{objectPicker.PickedPartObjects.Count}] 已匹配并应用部件: {pickedObj.RhinoObject.ObjectType} | Searched: {searchIndex}");
                            }
                            else
                            {
                                RhinoApp.WriteLine($"[{objIndex + 1}/{objectPicker.PickedPartObjects.Count}] {pickedObj.RhinoObject.ObjectType} 已搜索但未匹配到部件");
                            }
                        }
                    }

                    return Result.Success;
                }
            }
            catch (Exception ex)
            {
                // An exception from any single object ends the whole run, so objects later in the
                // list are left unprocessed.
                RhinoApp.WriteLine($"执行 pMatchMaterial 命令时出错: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// 从下载中心数据库按优先级查找 Attachment。
        /// </summary>
        private Dictionary<Guid, List<UserDataLink>> FetchDownloadedAttachmentsFromDataCenter(List<PickedPartObject> pickedParts, Dictionary<Guid, List<UserDataLink>> attachmentCache, Dictionary<Guid, string> preferredNameCache)
        {
            // Relies on RunCommand having set runDatabase for this run.
            var database = runDatabase;
            var result = new Dictionary<Guid, List<UserDataLink>>();
            foreach (var part in pickedParts)
            {
                // A cache hit skips both scans, and that includes a cached empty list.
                if (!attachmentCache.TryGetValue(part.ObjectId, out var links))
                {
                    // A null name is stored as empty, which turns off the name fallback below.
                    if (!preferredNameCache.TryGetValue(part.ObjectId, out var name))
                        preferredNameCache[part.ObjectId] = name = part.RhinoObject.Attributes.Name ?? "";

                    // 优先级: 先按对象 Id，再按对象名称
                    links = database.Attachments.Where(a => string.Equals(a.Owner, part.ObjectId.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                    // Names are tried only when the Id matched nothing, so Id matches and name
                    // matches are never mixed. Example: an Owner of "Chair_01" matches an object
                    // named "chair_01" that has no Id match.
                    if (links.Count == 0 && name.Length > 0)
                        links = database.Attachments.Where(a => string.Equals(a.Owner, name, StringComparison.OrdinalIgnoreCase)).ToList();
                    attachmentCache[part.ObjectId] = links;
                }

                // Objects with no links are left out, so callers see a missing key rather than an
                // empty list.
                if (links.Count > 0)
                    result[part.ObjectId] = links;
            }
            return result;
        }

        /// <summary>
        /// 根据 keywords 匹配 Attachment
        /// </summary>
        private List<UserDataLink> MatchAttachmentCandidatesByKeywords(PickedPartObject pickedObj, List<UserDataLink> allAttachments)
        {
            // 对象名称中出现至少一个 keyword 的 Attachment 入选，命中越多越靠前
            var name = pickedObj.RhinoObject.Attributes.Name ?? "";
            // Empty keywords never count, and an object with no name matches nothing.
            // OrderByDescending is stable, so ties keep their stored order. Example: the name
            // "Oak_Table_Top" with keywords "oak", "top" and "glass" scores 2.
            return allAttachments
                .Select(a => new { Link = a, Hits = a.Keywords.Count(k => k.Length > 0 && name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) })
                .Where(c => c.Hits > 0)
                .OrderByDescending(c => c.Hits)
                .Select(c => c.Link)
                .ToList();
        }

        /// <summary>
        /// 根据 Attachment 的 userData 关联的 Part 查 SearchIndex
        /// </summary>
        private SearchIndex FindPartsSearchIndexFromAttachments(List<UserDataLink> attachmentLinks)
        {
            var database = runDatabase;
            // Candidates are tried in rank order. The lazy query stops at the first link whose
            // PartId (compared ignoring case) has a SearchIndex, and it returns null when none
            // does.
            return attachmentLinks
                .Select(link => database.SearchIndexes.FirstOrDefault(s => string.Equals(s.PartId, link.PartId, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(s => s != null);
        }

        /// <summary>
        /// 根据 SearchIndex 中指定的材质将材质应用到部件上
        /// </summary>
        private bool ApplyMaterialToRenderMeshes(PickedPartObject pickedObj, RhinoDoc doc, AppDatabase database, SearchIndex searchIndex)
        {
            var rhinoObject = pickedObj.RhinoObject;
            // The definition is found by the index's Material name, ignoring case. No definition
            // means false, and the object is left untouched.
            var definition = database.Materials.FirstOrDefault(m => string.Equals(m.Name, searchIndex.Material, StringComparison.OrdinalIgnoreCase));
            // 没有渲染网格的对象（如曲线）不能上材质
            if (definition == null || rhinoObject.GetMeshes(MeshType.Render).Length == 0)
                return false;

            // An existing document material with that name is reused, with deleted ones ignored,
            // so repeated runs add no duplicates. Otherwise a new material is added with the
            // definition's HTML color as its diffuse color, e.g. "#FF0000" gives red.
            int materialIndex = doc.Materials.Find(definition.Name, true);
            if (materialIndex < 0)
                materialIndex = doc.Materials.Add(new Material { Name = definition.Name, DiffuseColor = ColorTranslator.FromHtml(definition.Color) });

            // 对齐模式保留源对象的贴图坐标（改属性不动贴图）
            bool keepSourceMappings = UseSourceMappingCoordinates && rhinoObject.GetTextureChannels().Length > 0;

            // The attributes are edited on a duplicate and written back. MaterialFromObject makes
            // the object use this index rather than its layer's material. A failed write returns
            // false before any mapping change.
            var attributes = rhinoObject.Attributes.Duplicate();
            attributes.MaterialIndex = materialIndex;
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            if (!doc.Objects.ModifyAttributes(rhinoObject, attributes, true))
                return false;

            // 否则（或源对象没有贴图时）按部件包围盒建立 Box 贴图，使材质均匀覆盖所有渲染网格
            if (!keepSourceMappings)
            {
                // The box starts at the bounding-box minimum and its sides equal the extents. For
                // example, a part from (0,0,0) to (2,1,0.5) gets a 2 × 1 × 0.5 box.
                var box = rhinoObject.Geometry.GetBoundingBox(true);
                using (var mapping = TextureMapping.CreateBoxMapping(new Plane(box.Min, Vector3d.XAxis, Vector3d.YAxis),
                    new Interval(0, box.Diagonal.X), new Interval(0, box.Diagonal.Y), new Interval(0, box.Diagonal.Z), true))
                {
                    // Mapping channel 1. The result is not checked, so the method reports true
                    // once the material is assigned.
                    doc.Objects.ModifyTextureMapping(rhinoObject, 1, mapping);
                }
            }
            return true;
        }
    }
}
