/*
 * Runs the material match commands against a relaxed-JSON parts database written to a temporary
 * file before each command. Each test adds named boxes and feeds the object picks through standard
 * input. It then reads back which material name and texture mapping each box ended up with. The
 * database lists materials, search indexes linking part IDs to materials, and attachments tying an
 * owner name or object id to a part with keywords.
 */
using System;
using System.IO;
using System.Linq;
using PriviRo.AiRender.Core.Database;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

namespace PriviRo.Tests
{
    /// <summary>Runs the material match commands against a parts database file written by the test.</summary>
    [Collection("RhinoDoc")]
    public class MatchMaterialTests : IDisposable
    {
        /// <summary>
        /// Shared material and part tables; each test wraps its own version field and attachment
        /// list around this text.
        /// </summary>
        const string Materials = "Materials:[{Name:'Oak',Color:'#B8864B'},{Name:'Steel',Color:'#8C9199'},{Name:'Walnut',Color:'#5C3A21'}]," +
            "SearchIndexes:[{PartId:'P-OAK',Material:'Oak'},{PartId:'P-STEEL',Material:'Steel'},{PartId:'P-WALNUT',Material:'Walnut'}]";

        readonly RhinoDoc doc = new RhinoDoc();
        readonly string path = Path.GetTempFileName();

        /// <summary>
        /// xUnit builds a fresh instance per test, so every test gets its own temp file, which
        /// Dispose deletes.
        /// </summary>
        public MatchMaterialTests() => AppDatabaseProvider.DatabasePath = path;

        public void Dispose() => File.Delete(path);

        Result Run(Command command, string picks, string database)
        {
            File.WriteAllText(path, database);
            // The picks line answers the command's object prompt; the database is rewritten first,
            // so each run reads exactly this text.
            Console.SetIn(new StringReader(picks + "\n"));
            return command.Execute(doc, RunMode.Interactive);
        }

        RhinoObject Box(string name, double x)
        {
            var attributes = new ObjectAttributes { Name = name };
            // The box spans x to x+1, 0 to 2 and 0 to 3, so a table at x=5 gets the box mapping
            // "at 5,0,0 size 1x2x3".
            return doc.Objects.Find(doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + 1, 2, 3))), attributes));
        }

        /// <summary>
        /// A negative material index means no material is assigned, which is reported as null.
        /// </summary>
        string MaterialOf(RhinoObject o) => o.Attributes.MaterialIndex < 0 ? null : doc.Materials[o.Attributes.MaterialIndex].Name;

        [Fact]
        public void MatchMaterial_AppliesEachPartsMaterialWithABoxMappingAndSkipsPartsWithoutAttachments()
        {
            var chair = Box("chair", 0);
            var table = Box("table", 5);
            var lamp = Box("lamp", 9);
            // Owner 'TABLE' still reaches the box named table, and keyword 'tab' hits that name,
            // so owner and keyword matching ignore case and keywords match inside the name.
            var db = "{DataCenterVersion:3," + Materials + ",Attachments:[{Owner:'chair',PartId:'P-OAK',Keywords:['chair']},{Owner:'TABLE',PartId:'P-WALNUT',Keywords:['tab']}]}";

            Assert.Equal(Result.Success, Run(new PMatchMaterialCommand(), "1 2 3", db));

            Assert.Equal(new[] { "Oak", "Walnut", null }, new[] { chair, table, lamp }.Select(MaterialOf));
            Assert.Equal(ObjectMaterialSource.MaterialFromObject, chair.Attributes.MaterialSource);
            Assert.Equal("box at 5,0,0 size 1x2x3", table.GetTextureMapping(1).ToString());
            Assert.Empty(lamp.GetTextureChannels());
        }

        [Fact]
        public void MatchMaterialAlign_KeepsTheSourceMapping()
        {
            var table = Box("table", 5);
            var side = new Interval(0, 0.5);
            doc.Objects.ModifyTextureMapping(table, 1, TextureMapping.CreateBoxMapping(Plane.WorldXY, side, side, side, true));

            Assert.Equal(Result.Success, Run(new PMatchMaterialAlignCommand(), "1", "{DataCenterVersion:3," + Materials + ",Attachments:[{Owner:'table',PartId:'P-WALNUT',Keywords:['table']}]}"));

            Assert.Equal("Walnut", MaterialOf(table));
            Assert.Equal("box at 0,0,0 size 0.5x0.5x0.5", table.GetTextureMapping(1).ToString());
        }

        [Fact]
        public void KeywordMatching_TakesTheAttachmentWithMostHits_IdBeforeName_NoHitSkips()
        {
            var chair = Box("oak-chair", 0);
            var stool = Box("stool", 5);
            var bench = Box("bench", 9);
            // oak-chair: 'metal' scores 0, 'oak' scores 1, and 'OAK' plus 'chair' score 2, so
            // Walnut wins. stool: both attachments score 1, and the one owned by the object id
            // beats the one owned by the name. bench: no hit, so it stays bare.
            var db = "{DataCenterVersion:3," + Materials + ",Attachments:[{Owner:'oak-chair',PartId:'P-STEEL',Keywords:['metal']}," +
                "{Owner:'oak-chair',PartId:'P-OAK',Keywords:['oak']},{Owner:'oak-chair',PartId:'P-WALNUT',Keywords:['OAK','chair']}," +
                "{Owner:'stool',PartId:'P-WALNUT',Keywords:['stool']},{Owner:'" + stool.Id + "',PartId:'P-OAK',Keywords:['stool']}," +
                "{Owner:'bench',PartId:'P-OAK',Keywords:['metal']}]}";

            Assert.Equal(Result.Success, Run(new PMatchMaterialCommand(), "1 2 3", db));

            Assert.Equal(new[] { "Walnut", "Oak", null }, new[] { chair, stool, bench }.Select(MaterialOf));
        }

        [Fact]
        public void MissingOrUnreadableDatabaseStopsTheRun_MissingVersionAppliesNothing()
        {
            var chair = Box("chair", 0);
            var db = Materials + ",Attachments:[{Owner:'chair',PartId:'P-OAK',Keywords:['chair']}]}";

            // Removing every '[' makes the text unreadable, and the run fails.
            Assert.Equal(Result.Failure, Run(new PMatchMaterialCommand(), "1", "{DataCenterVersion:3," + db.Replace("[", "")));
            // Without DataCenterVersion the run still succeeds but assigns nothing.
            Assert.Equal(Result.Success, Run(new PMatchMaterialCommand(), "1", "{" + db));
            // Run keeps writing to the old path, so the provider now points at a file that never
            // exists.
            AppDatabaseProvider.DatabasePath = path + ".missing";
            Assert.Equal(Result.Failure, Run(new PMatchMaterialCommand(), "1", "{DataCenterVersion:3," + db));

            Assert.Null(MaterialOf(chair));
        }
    }
}
