/*
 * Tests the AutoCAD side of live sync with Rhino. They cover the registry lease written on the
 * first idle, a selection sent over a named pipe and tracked until success, validation and
 * insertion of incoming import requests, timeouts of outgoing tasks, and unit-scale and zoom
 * arithmetic. xUnit makes a new instance for each test, so each test gets its own Document, which
 * the constructor installs as the active document. Payload directories are recorded in _dirs so
 * that Dispose removes them. Peer acts as the Rhino end, serving a named pipe for a fixed number
 * of one-line JSON exchanges. Private members are reached by reflection where a test must drive
 * timing or arithmetic directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using PriviRo.AutoCADLiveSync;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace PriviRo.Tests
{
    /// <summary>
    /// xUnit disposes each instance after its test, which is when the payload directories are
    /// removed.
    /// </summary>
    public sealed class AutoCADLiveSyncTests : IDisposable
    {
        /// <summary>
        /// Process id given to the Rhino side in requests, registry entries and pipe names, so that
        /// replies can be matched against it.
        /// </summary>
        private const int RhinoPid = 987654;
        private readonly List<string> _dirs = new List<string>();
        /// <summary>
        /// A new database with a default drawing for each test instance; the constructor makes it
        /// MdiActiveDocument so that code reading the active document works on it.
        /// </summary>
        private readonly Document _doc = new Document(new Database(true, false));

        public AutoCADLiveSyncTests() { Application.DocumentManager.MdiActiveDocument = _doc; }

        public void Dispose()
        {
            // Directories that are already gone are skipped, so Delete does not throw on them.
            foreach (string dir in _dirs.Where(Directory.Exists)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Start alone leaves Registry null, as the first test checks, so raising Idle once is
        /// needed before any test reads rc.Registry.
        /// </summary>
        private static RuntimeContext Started()
        {
            var rc = new RuntimeContext();
            rc.Start();
            Application.RaiseIdle();
            return rc;
        }

        /// <summary>
        /// The block table is opened read-only; mode applies only to the model space record it
        /// returns.
        /// </summary>
        private static BlockTableRecord ModelSpace(Transaction tr, Database db, OpenMode mode) =>
            (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], mode);

        private static List<ObjectId> AddLines(Database db, params double[] c)
        {
            var ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = ModelSpace(tr, db, OpenMode.ForWrite);
                for (int i = 0; i < c.Length; i += 4) ids.Add(ms.AppendEntity(new Line(new Point3d(c[i], c[i + 1], 0), new Point3d(c[i + 2], c[i + 3], 0))));
                tr.Commit();
            }
            return ids;
        }

        /// <summary>
        /// Writes IncomingDirectory/taskId/payload.dwg with the given units in the AC1027 DWG
        /// format. The directory is registered for cleanup before it is created, so a failed save
        /// still gets removed.
        /// </summary>
        private string Payload(string taskId, UnitsValue units, params double[] c)
        {
            string dir = Path.Combine(LiveSyncPaths.IncomingDirectory, taskId);
            _dirs.Add(dir);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "payload.dwg");
            using (var db = new Database(true, true)) { db.Insunits = units; AddLines(db, c); db.SaveAs(path, DwgVersion.AC1027); }
            return path;
        }

        /// <summary>
        /// Builds an IMPORT_REQUEST addressed to this context's own registry identity, with
        /// file_size taken from disk (0 when the file is missing), so a refusal test can change one
        /// field from a request that would otherwise pass.
        /// </summary>
        private static IpcMessage Request(RuntimeContext rc, string taskId, string path) => new IpcMessage
        {
            protocol_version = "1.1", message_type = "IMPORT_REQUEST", task_id = taskId, file_path = path, file_format = "dwg",
            file_size = File.Exists(path) ? new FileInfo(path).Length : 0, source_application = "Rhino", source_process_id = RhinoPid, source_instance_id = "rhino-1",
            target_application = "AutoCAD", target_process_id = rc.Registry.Current.ProcessId, target_instance_id = rc.Registry.Current.InstanceId
        };

        /// <summary>Plays the Rhino side of a pipe for count exchanges.</summary>
        private static Task<List<IpcMessage>> Peer(string pipeName, int count, Func<IpcMessage, IpcMessage> answer) => Task.Run(() =>
        {
            // Messages are kept in arrival order; the task completes only after count exchanges,
            // so callers cap the wait with a 10 s delay rather than awaiting it bare.
            var received = new List<IpcMessage>();
            // Each exchange uses a new single-instance server and connection, so a sender of two
            // messages must connect twice.
            while (received.Count < count)
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                {
                    server.WaitForConnection();
                    var reader = new StreamReader(server);
                    received.Add(JsonConvert.DeserializeObject<IpcMessage>(reader.ReadLine()));
                    // AutoFlush pushes the reply line out before the using block disposes the
                    // server.
                    new StreamWriter(server) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(answer(received.Last())));
                }
            return received;
        });

        [Fact]
        public void StartupRunsOnFirstIdleAndWritesTheRegistryFile()
        {
            var rc = new RuntimeContext();
            rc.Start();
            // Before the first idle, startup has not run and no registry exists yet.
            Assert.Null(rc.Registry);
            Application.RaiseIdle();
            string lease = rc.Registry.LeasePath;
            var entry = JsonConvert.DeserializeObject<InstanceInfo>(File.ReadAllText(lease));
            Assert.Equal("AutoCAD", entry.Application);
            Assert.Equal(rc.Registry.Current.InstanceId, entry.InstanceId);
            // The pipe name is derived from application and process id only, with no suffix.
            Assert.Equal(PipeNames.For("AutoCAD", entry.ProcessId, null), entry.PipeName);
            rc.Dispose();
            // Disposing the context removes its lease file.
            Assert.False(File.Exists(lease));
        }

        [Fact]
        public async Task SelectionIsSentAndTrackedUntilImportSuccessDeletesThePayload()
        {
            _doc.Database.Insunits = UnitsValue.Millimeters;
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in AddLines(_doc.Database, 0, 0, 10, 0, 0, 0, 0, 5)) ids.Add(id);
            string pipe = "PriviRo.Test." + Guid.NewGuid().ToString("N");
            // A uniquely named registry entry lets the selection find a Rhino whose pipe is served
            // by this test's Peer.
            string registryFile = Path.Combine(LiveSyncPaths.InstancesDirectory, "test-" + Guid.NewGuid().ToString("N") + ".json");
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Directory.CreateDirectory(LiveSyncPaths.InstancesDirectory);
            // Active a minute ahead, so this entry wins over any other Rhino on the machine.
            File.WriteAllText(registryFile, JsonConvert.SerializeObject(new InstanceInfo { Application = "Rhino", ProcessId = RhinoPid, InstanceId = "rhino-1", PipeName = pipe, IsAvailable = true, HeartbeatUnixMs = now, ActiveUnixMs = now + 60000 }));
            // One exchange: the peer answers the request with IMPORT_ACCEPTED.
            Task<List<IpcMessage>> peer = Peer(pipe, 1, m => IpcMessage.Reply("IMPORT_ACCEPTED", m, null, null));
            try
            {
                using (RuntimeContext rc = Started())
                {
                    rc.SendSelectionToRhino(_doc.Database, ids);
                    // Assert.Same fails if the 10 s delay finishes first, instead of hanging on a
                    // peer that never hears from the sender.
                    Assert.Same(peer, await Task.WhenAny(peer, Task.Delay(10000)));
                    IpcMessage request = (await peer).Single();
                    // Packing the fields into arrays checks them in one assertion; source_unit
                    // must follow the document's Insunits.
                    Assert.Equal(new object[] { "IMPORT_REQUEST", "AutoCAD", rc.Registry.Current.InstanceId, "Rhino", RhinoPid, "rhino-1", "Millimeters" },
                        new object[] { request.message_type, request.source_application, request.source_instance_id, request.target_application, request.target_process_id, request.target_instance_id, request.source_unit });
                    Assert.Equal(new FileInfo(request.file_path).Length, request.file_size);
                    // Size and SHA-256 hash in the request must match the file as written.
                    Assert.Equal(LiveSyncPaths.Sha256(request.file_path), request.file_hash);
                    // Reads the payload back to check that units and both lines survive the
                    // export.
                    using (var sent = new Database(false, true))
                    using (Transaction tr = sent.TransactionManager.StartTransaction())
                    {
                        sent.ReadDwgFile(request.file_path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                        Assert.Equal(UnitsValue.Millimeters, sent.Insunits);
                        Assert.Equal(2, ModelSpace(tr, sent, OpenMode.ForRead).Cast<ObjectId>().Count());
                    }
                    // Reporting success returns IMPORT_SUCCESS and deletes the tracked payload
                    // file.
                    Assert.Equal("IMPORT_SUCCESS", rc.HandleIncoming(IpcMessage.Reply("IMPORT_SUCCESS", request, null, null)).message_type);
                    Assert.False(File.Exists(request.file_path));
                    // An empty selection is refused with InvalidOperationException.
                    Assert.Throws<InvalidOperationException>(() => rc.SendSelectionToRhino(_doc.Database, new ObjectIdCollection()));
                }
            }
            finally { File.Delete(registryFile); }
        }

        [Fact]
        public async Task IncomingRequestIsInsertedAsOneScaledBlockZoomedAndReportedInOrder()
        {
            // The target is in meters and the payload in millimeters, so the expected insert scale
            // is 0.001.
            _doc.Database.Insunits = UnitsValue.Meters;
            string task = SyncTask.CreateTaskId();
            string path = Payload(task, UnitsValue.Millimeters, 0, 0, 10000, 0, 0, 0, 0, 2000);
            // The peer echoes each message type, and two connections are expected, one per status
            // report.
            Task<List<IpcMessage>> peer = Peer(PipeNames.For("Rhino", RhinoPid, null), 2, m => IpcMessage.Reply(m.message_type, m, null, null));
            using (RuntimeContext rc = Started())
            {
                // The request is accepted at once; the import itself runs on the following idle.
                Assert.Equal("IMPORT_ACCEPTED", rc.HandleIncoming(Request(rc, task, path)).message_type);
                Application.RaiseIdle();
                Assert.Same(peer, await Task.WhenAny(peer, Task.Delay(10000)));
                List<IpcMessage> statuses = await peer;
                Assert.Equal(new[] { "IMPORTING", "IMPORT_SUCCESS" }, statuses.Select(m => m.message_type));
                Assert.All(statuses, m => Assert.Equal(new object[] { task, "Rhino", RhinoPid, "rhino-1" }, new object[] { m.task_id, m.target_application, m.target_process_id, m.target_instance_id }));

                // The inserted block is left as the implied selection, and Single checks that
                // there is exactly one root.
                ObjectId root = _doc.Editor.SelectImplied().Value.GetObjectIds().Single();
                ViewTableRecord view = _doc.Editor.GetCurrentView();
                // Expected view: width 11 is the 10 m side grown by a tenth, height 5.5 is half
                // the width, and the centre (5,1) is the middle of the extent.
                Assert.Equal(new[] { 11.0, 5.5, 5, 1 }, new[] { view.Width, view.Height, view.CenterPoint.X, view.CenterPoint.Y }.Select(v => Math.Round(v, 9)));

                // A repeated request is answered from the known state and imports nothing again.
                Assert.Equal("IMPORT_SUCCESS", rc.HandleIncoming(Request(rc, task, path)).message_type);
                Application.RaiseIdle();
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    var insert = (BlockReference)tr.GetObject(root, OpenMode.ForRead);
                    // The block name is built from the task id plus _All.
                    Assert.Equal("RhinoToAutoCAD_" + task + "_All", insert.Name);
                    Assert.Equal(0.001, insert.ScaleFactors.X, 12);
                    // No block with an _1 suffix means the repeated request did not define a
                    // second copy.
                    Assert.False(((BlockTable)tr.GetObject(_doc.Database.BlockTableId, OpenMode.ForRead)).Has(insert.Name + "_1"));
                }
            }
        }

        [Fact]
        public void RefusedRequestsCarryTheirCodesAndAreNotRemembered()
        {
            string task = SyncTask.CreateTaskId();
            string path = Payload(task, UnitsValue.Millimeters, 0, 0, 1, 0);
            // A byte-identical copy outside the incoming directory, so only its location can cause
            // the refusal.
            string outside = Path.Combine(Path.GetTempPath(), task + ".dwg");
            File.Copy(path, outside);
            using (RuntimeContext rc = Started())
            {
                // Builds a passing request, applies one change, and expects IMPORT_FAILED with an
                // error code.
                Func<Action<IpcMessage>, string> refuse = change =>
                {
                    IpcMessage request = Request(rc, task, path);
                    change(request);
                    IpcMessage reply = rc.HandleIncoming(request);
                    Assert.Equal("IMPORT_FAILED", reply.message_type);
                    return reply.error_code;
                };
                Assert.Equal("UNSAFE_FILE_PATH", refuse(m => m.file_path = outside));
                // Segments of .. that climb out of the incoming directory are refused like an
                // outside path.
                Assert.Equal("UNSAFE_FILE_PATH", refuse(m => m.file_path = Path.Combine(LiveSyncPaths.IncomingDirectory, task, "..", "..", "x.dwg")));
                Assert.Equal("FILE_NOT_FOUND", refuse(m => m.file_path = Path.Combine(LiveSyncPaths.IncomingDirectory, task, "missing.dwg")));
                // A size that differs from the file on disk reads as a changed file.
                Assert.Equal("FILE_CHANGED", refuse(m => m.file_size = 5));
                Assert.Equal("INVALID_REQUEST", refuse(m => m.target_application = "Rhino"));
                Assert.Equal("INVALID_REQUEST", refuse(m => m.target_process_id = 1));
                Assert.Equal("INVALID_REQUEST", refuse(m => m.target_instance_id = "other"));
                Assert.Equal("INVALID_REQUEST", refuse(m => m.file_format = "3dm"));
                Assert.Equal("INVALID_REQUEST", refuse(m => m.protocol_version = "2.0"));
                // A null message is answered with INVALID_REQUEST instead of throwing.
                Assert.Equal("INVALID_REQUEST", rc.HandleIncoming(null).error_code);
                // After every refusal the same task id is still accepted, so refusals leave no
                // state behind.
                Assert.Equal("IMPORT_ACCEPTED", rc.HandleIncoming(Request(rc, task, path)).message_type);
            }
            File.Delete(outside);
        }

        [Fact]
        public void OutgoingTasksTimeOutAfterTenSecondsOrTwoMinutesOnceAccepted()
        {
            using (var rc = new RuntimeContext())
            {
                // Tasks are placed straight into the private map with back-dated LastStateTime, so
                // no real waiting is needed.
                var outgoing = (ConcurrentDictionary<string, SyncTask>)typeof(RuntimeContext).GetField("_outgoing", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rc);
                // Tuples hold state, age in seconds and whether the payload should survive.
                // REQUEST_SENT expires past 10 s; accepted or importing states last 120 s.
                // Lowercase import_accepted surviving at 119 s shows the state is matched without
                // regard to case.
                var cases = new[] { Tuple.Create("REQUEST_SENT", 11, false), Tuple.Create("REQUEST_SENT", 9, true), Tuple.Create("IMPORTING", 60, true), Tuple.Create("import_accepted", 119, true), Tuple.Create("IMPORT_ACCEPTED", 121, false) };
                var paths = new List<string>();
                foreach (var c in cases)
                {
                    string id = SyncTask.CreateTaskId();
                    string file = Path.Combine(LiveSyncPaths.CreateOutgoingTaskDirectory(id), "payload.dwg");
                    File.WriteAllText(file, "x");
                    paths.Add(file);
                    outgoing[id] = new SyncTask { TaskId = id, State = c.Item1, FilePath = file, LastStateTime = DateTime.UtcNow.AddSeconds(-c.Item2) };
                }
                // Runs one pass of the monitor, passing null as the timer-style argument.
                typeof(RuntimeContext).GetMethod("MonitorOutgoing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rc, new object[] { null });
                Assert.Equal(cases.Select(c => c.Item3), paths.Select(File.Exists));
                // Only the two expired tasks are dropped: 5 - 2 = 3.
                Assert.Equal(3, outgoing.Count);
                // Removes the payloads that survived the monitor pass.
                foreach (string file in paths) LiveSyncPaths.DeletePayload(file);
            }
        }

        [Fact]
        public void UnitScaleAndZoomArithmetic()
        {
            MethodInfo scale = typeof(AutoCADDwgService).GetMethod("UnitScale", BindingFlags.NonPublic | BindingFlags.Static);
            // UnitScale(from, to) takes unit names without regard to case. Inches to feet is 1/12
            // rounded to 12 places, and an Undefined unit gives 1.
            Assert.Equal(new[] { 0.001, 0.083333333333, 1000, 1 }, new[] { "Millimeters:Meters", "inches:FEET", "Kilometers:Meters", "Undefined:Meters" }
                .Select(pair => Math.Round((double)scale.Invoke(null, pair.Split(':')), 12)));

            // A twist of 90 degrees turns a wide 10 by 2 line box into a tall one in the view plane.
            ObjectId line = AddLines(_doc.Database, 0, 0, 10, 2)[0];
            var view = new ViewTableRecord { Width = 100, Height = 50, Target = Point3d.Origin, ViewDirection = new Vector3d(0, 0, 1), ViewTwist = Math.PI / 2 };
            _doc.Editor.SetCurrentView(view);
            AutoCADDwgService.FocusImportedRoot(line);
            view = _doc.Editor.GetCurrentView();
            // The line's centre (5,1) turned a quarter turn is (-1,5). The 2 by 10 box in view
            // gives height 11 (10 plus a tenth), and width 22 keeps the 2:1 shape of the 100 by 50
            // view.
            Assert.Equal(new[] { 22.0, 11, -1, 5 }, new[] { view.Width, view.Height, view.CenterPoint.X, view.CenterPoint.Y }.Select(v => Math.Round(v, 9)));
        }
    }
}
