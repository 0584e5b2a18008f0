/*
 * Exercises the live sync link end to end. A class-wide fixture starts the runtime with logs in a
 * private folder, and each test sends an IPC message, as a SketchUp instance would, to this
 * process's registered endpoint. It then checks the reply and its effect on the document. Further
 * tests cover the task state table, registry liveness rules, the heartbeat while the registry file
 * is held open, log retention, the quick-send command's refusal and the bridge doctor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PriviRo.SketchUpLiveSync;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace PriviRo.Tests
{
    /// <summary>The live sync link as the plug-in starts it: one server for the class, each
    /// exchange sent over its pipe with the project's own client.</summary>
    public sealed class LiveSyncFixture : IDisposable
    {
        /// <summary>
        /// A unique folder per run, so the retention test sees only its own files.
        /// </summary>
        public readonly string LogDir = Path.Combine(Path.GetTempPath(), "privirotest-logs-" + Guid.NewGuid().ToString("N"));
        public readonly RuntimeContext Context;

        public LiveSyncFixture()
        {
            // Set before the context is built, so the runtime logs into the private folder.
            SyncRuntime.LogDir = LogDir;
            Context = new RuntimeContext("test");
            Context.Start();
        }

        public void Dispose()
        {
            Context.Dispose();
        }
    }

    [Collection("RhinoDoc")]
    public class SketchUpLiveSyncTests : IClassFixture<LiveSyncFixture>
    {
        readonly LiveSyncFixture live;
        readonly RhinoDoc doc = new RhinoDoc();

        public SketchUpLiveSyncTests(LiveSyncFixture live) { this.live = live; }

        /// <summary>
        /// Messages come from a fixed SketchUp process and instance and target this process's id
        /// and instance, so they pass the identity checks unless a test changes them.
        /// </summary>
        static IpcMessage Request(string type) => new IpcMessage
        {
            protocol_version = SketchUpBridgeProtocol.Version, message_type = type, task_id = Guid.NewGuid().ToString("N"),
            source_application = "SketchUp", source_process_id = 4242, source_instance_id = "sketchup-1",
            target_application = "Rhino", target_process_id = SyncRuntime.ProcessId, target_instance_id = SyncRuntime.InstanceId
        };

        /// <summary>
        /// Sends to this instance's own registry entry and blocks until the reply arrives.
        /// </summary>
        IpcMessage Send(IpcMessage message) => new IpcClient().SendAsync(live.Context.Registry.Current, message).Result;

        static void WaitFor(Func<bool> done)
        {
            // Polls up to 100 times at 50 ms, about five seconds, because camera changes and
            // imports land after the reply is sent.
            for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        [Fact]
        public void Hello_IsAcknowledgedWithThisInstancesIdentity()
        {
            var hello = Request(SketchUpBridgeProtocol.TypeHello);
            // Hello is accepted without a target instance, unlike the status query further down,
            // which then gets TargetIdentityMissing.
            hello.target_instance_id = null;
            var reply = Send(hello);
            Assert.Equal(SketchUpBridgeProtocol.TypeHelloAck, reply.message_type);
            Assert.Equal(hello.task_id, reply.task_id);
            Assert.Equal(live.Context.Registry.Current.InstanceId, reply.source_instance_id);
            // The reply swaps the roles: it comes from this instance and is addressed to the
            // sender's instance.
            Assert.Equal("sketchup-1", reply.target_instance_id);
        }

        [Fact]
        public void StatusQuery_IsAnsweredWithStatus()
        {
            var reply = Send(Request(SketchUpBridgeProtocol.TypeStatusQuery));
            Assert.Equal(SketchUpBridgeProtocol.TypeStatus, reply.message_type);
            Assert.Null(reply.error_code);
        }

        [Fact]
        public void ViewportUpdate_MovesTheActiveViewCameraInModelUnits()
        {
            var update = Request(SketchUpBridgeProtocol.TypeViewportUpdate);
            update.view_data = new ViewSyncData
            {
                camera = new ViewCameraData
                {
                    location = new ViewPointData { x = 100, y = -200, z = 60 },
                    target = new ViewPointData { x = 0, y = 0, z = 30 },
                    up = new ViewPointData { z = 1 }
                },
                fov = new ViewFovData { value = 35 }
            };
            Assert.Equal(SketchUpBridgeProtocol.TypeStatus, Send(update).message_type);
            var viewport = doc.Views.ActiveView.ActiveViewport;
            // Coordinates are scaled by 25.4, so 100, -200, 60 become 2540, -5080, 1524, and the
            // target z of 30 becomes 762.
            WaitFor(() => viewport.CameraLocation == new Point3d(2540, -5080, 1524));
            Assert.Equal(new Point3d(0, 0, 762), viewport.CameraTarget);
            // The 35-degree field of view is halved to 17.5 and turned into a lens length of 12 /
            // tan(17.5°), about 38.06.
            Assert.Equal(12 / Math.Tan(17.5 * Math.PI / 180), viewport.Camera35mmLensLength, 6);
        }

        [Fact]
        public void ExportRequest_ImportsThePayloadsObjectsIntoTheDocument()
        {
            var path = Path.Combine(Path.GetTempPath(), "sus" + Guid.NewGuid().ToString("N") + ".3dm");
            // The file lists one box and one polyline; two objects appear, and the first is a
            // Brep.
            File.WriteAllLines(path, new[] { "box 0,0,0 10,10,10", "polyline 0,0,0 5,0,0" });
            var export = Request(SketchUpBridgeProtocol.TypeExportRequest);
            export.file_path = path;
            Assert.Equal(SketchUpBridgeProtocol.TypeStatus, Send(export).message_type);
            WaitFor(() => doc.Objects.Count() == 2);
            Assert.IsType<Brep>(doc.Objects.First().Geometry);
            File.Delete(path);
        }

        [Fact]
        public void MessageForAnotherInstance_IsRefusedWithTheIdentityError()
        {
            var other = Request(SketchUpBridgeProtocol.TypeStatusQuery);
            other.target_instance_id = "another-instance";
            var reply = Send(other);
            Assert.Equal(SketchUpBridgeProtocol.TypeError, reply.message_type);
            Assert.Equal(SyncErrorCode.TargetIdentityMismatch, reply.error_code);
            // The error text names the requested target as application#process#instance.
            Assert.StartsWith("task targets Rhino#" + SyncRuntime.ProcessId + "#another-instance", reply.error_message);

            other.target_instance_id = null;
            Assert.Equal(SyncErrorCode.TargetIdentityMissing, Send(other).error_code);
        }

        [Fact]
        public void UnsupportedProtocolVersion_IsRefused()
        {
            var hello = Request(SketchUpBridgeProtocol.TypeHello);
            // Version 2.0 is refused even for a hello.
            hello.protocol_version = "2.0";
            var reply = Send(hello);
            Assert.Equal(SketchUpBridgeProtocol.TypeError, reply.message_type);
            Assert.Equal(SyncErrorCode.ProtocolMismatch, reply.error_code);
        }

        [Fact]
        public void TaskStateTable_AllowsOnlyListedMoves_AndFinalizeReleasesTheTask()
        {
            var manager = new TaskManager();
            var path = Path.Combine(Path.GetTempPath(), "sus7" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".3dm");
            File.WriteAllText(path, "box 0,0,0 1,1,1");
            var task = new SyncTask { TaskId = Path.GetFileNameWithoutExtension(path).Substring(3), FilePath = path };
            Assert.True(manager.Add(task));
            // Add refuses a second task whose id is already in use.
            Assert.False(manager.Add(new SyncTask { TaskId = task.TaskId }));

            // A new task cannot jump straight to Succeeded but may enter Preparing.
            Assert.False(manager.Transition(task, SyncTaskState.Succeeded));
            Assert.True(manager.Transition(task, SyncTaskState.Preparing));
            // A move can carry an error, and the later move to Received clears it.
            Assert.True(manager.Transition(task, SyncTaskState.Delivered, SyncErrorCode.Busy, "retry"));
            Assert.Equal(SyncErrorCode.Busy, task.Error.Code);
            Assert.True(manager.Transition(task, SyncTaskState.Received));
            Assert.Null(task.Error);

            // Finalize marks the task Succeeded, completes its cleanup and deletes its file; after
            // that, further moves such as Cancelled are refused.
            manager.Finalize(task);
            Assert.Equal(SyncTaskState.Succeeded, task.TerminalState);
            Assert.Equal(CleanupState.Completed, task.CleanupState);
            Assert.False(File.Exists(path));
            Assert.True(task.State.IsTerminal());
            Assert.False(manager.Transition(task, SyncTaskState.Cancelled));

            var failed = new SyncTask { TaskId = "f" };
            // A task never added to the manager can still time out, which leaves its cleanup
            // pending release rather than completed.
            Assert.True(manager.Transition(failed, SyncTaskState.TimedOut));
            Assert.Equal(CleanupState.PendingRelease, failed.CleanupState);
        }

        [Fact]
        public void RegistryLiveness_ProbesRecentlyActiveProcesses_AndTrustsHeartbeatsOtherwise()
        {
            var registry = live.Context.Registry;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Builds a record whose last activity and heartbeat lie the given number of
            // milliseconds in the past.
            InstanceInfo Info(int pid, long activeAgo, long heartbeatAgo) =>
                new InstanceInfo { ProcessId = pid, ActiveUnixMs = now - activeAgo, HeartbeatUnixMs = now - heartbeatAgo };

            // Process id 0 is never alive. A process active within the last second is probed: this
            // process lives despite a minute-old heartbeat, and int.MaxValue does not despite a
            // fresh one. For activity 20 s ago the heartbeat decides: 5 s old counts as alive, 16
            // s old as dead, even for this process.
            Assert.Equal(ProcessLiveness.NotAlive, registry.GetProcessState(Info(0, 0, 0)));
            Assert.Equal(ProcessLiveness.Alive, registry.GetProcessState(Info(SyncRuntime.ProcessId, 1000, 60000)));
            Assert.Equal(ProcessLiveness.NotAlive, registry.GetProcessState(Info(int.MaxValue, 1000, 0)));
            Assert.Equal(ProcessLiveness.Alive, registry.GetProcessState(Info(int.MaxValue, 20000, 5000)));
            Assert.Equal(ProcessLiveness.NotAlive, registry.GetProcessState(Info(SyncRuntime.ProcessId, 20000, 16000)));
        }

        [Fact]
        public void Heartbeat_WhileTheProcessReadsItsRegistryFile_SkipsTheBeatAndTheProcessLivesOn()
        {
            // In a process of its own, since the test runner swallows timer-thread exceptions.
            var script = Path.Combine(Path.GetTempPath(), "privirotest-heartbeat-" + Guid.NewGuid().ToString("N") + ".csx");
            // The script starts a registry, holds its own registry file open for reading for 5.5
            // s, then disposes the registry; an exit code of 0 shows the heartbeat did not end the
            // process.
            File.WriteAllText(script, "LoadAssembly(@\"" + new Uri(typeof(InstanceRegistry).Assembly.CodeBase).LocalPath + "\");\n"
                + "var registry = new PriviRo.SketchUpLiveSync.InstanceRegistry(\"Rhino\", \"test\");\nregistry.Start();\n"
                + "var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "
                + "PriviRo.SketchUpLiveSync.IpcConstants.RootDirectory, \"Instances\", registry.Current.ProcessId + \".json\");\n"
                + "using (System.IO.File.OpenRead(path)) System.Threading.Thread.Sleep(5500);\nregistry.Dispose();\n");
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("csharp", script) { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is drained before waiting, so a full pipe cannot stall the child, and
            // its text becomes the failure message.
            var errors = run.StandardError.ReadToEnd();
            run.WaitForExit();
            File.Delete(script);
            Assert.True(run.ExitCode == 0, errors);
        }

        [Fact]
        public void LogRetention_DeletesLogsThreeUtcDaysOld_AndKeepsYoungerAndOtherFiles()
        {
            // Created here, since nothing earlier need have written a log.
            Directory.CreateDirectory(live.LogDir);
            string Old(string name, int days)
            {
                var path = Path.Combine(live.LogDir, name);
                File.WriteAllText(path, "x");
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
                return path;
            }
            var expired = Old("SketchUpLiveSync.a.log", 3);
            var kept = Old("SketchUpLiveSync.b.log", 2);
            var other = Old("other.log", 9);

            // Only the three-day-old SketchUpLiveSync log is deleted: the two-day-old one is
            // younger, and other.log, though nine days old, lacks that name.
            Assert.Equal(1, Logger.CleanupOldLogs());
            Assert.False(File.Exists(expired));
            Assert.True(File.Exists(kept) && File.Exists(other));
        }

        [Fact]
        public void SendToSUQuickly_ReportsWhyItCannotRunAndCancels()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured and then restored in finally, so later tests still write
            // to the real console.
            Console.SetOut(output);
            try
            {
                Assert.Equal(Rhino.Commands.Result.Cancel, new PriviRo.SketchUpLiveSync.Commands.pSendToSUQuickly().Execute(doc, Rhino.Commands.RunMode.Interactive));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("pSendToSUQuickly", output.ToString());
            Assert.Contains("permission_denied", output.ToString());
        }

        [Fact]
        public void Doctor_WithoutTheBridgeInstalledOrBundled_IsUnhealthyAndOffersNoAutoFix()
        {
            // With no bridge package present, the check reports NotInstalled, its resource error
            // ends with the bridge's .rbz name, and no automatic repair is offered.
            var result = Analysis.SyncDoctor.Check();
            Assert.Equal(Analysis.ExtensionStatus.NotInstalled, result.Status);
            Assert.False(result.IsHealthy);
            Assert.EndsWith("PriviRo_Bridge.rbz", result.ResourceError);
            Assert.False(Analysis.SyncDoctor.CanAutoFix());
        }
    }
}
