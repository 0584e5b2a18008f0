/*
 * Runs sync tasks one after another on the Rhino side. Callers on any thread enqueue a SyncTask,
 * and a drain pass scheduled through the runtime's ExecuteOnRhino dequeues tasks until the queue
 * is empty. An interlocked flag keeps at most one drain scheduled or running. When a drain ends,
 * the flag is cleared and a new drain is scheduled if tasks arrived in the meantime. Each task is
 * handled according to its Direction, and any exception marks that task Failed without stopping
 * the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace PriviRo.SketchUpLiveSync
{
    public sealed class ImportQueue
    {
        private readonly ConcurrentQueue<SyncTask> _queue;
        private readonly RuntimeContext _runtime;
        /// <summary>
        /// 0 when idle, 1 while a drain is scheduled or running; it is only read and written
        /// through Interlocked.
        /// </summary>
        private int _processing;

        public ImportQueue(RuntimeContext runtime)
        {
            _queue = new ConcurrentQueue<SyncTask>();
            _runtime = runtime;
        }

        public void Enqueue(SyncTask task)
        {
            _queue.Enqueue(task);
            Logger.LogTask(task, "Enqueue");
            ScheduleProcessing();
        }

        private void ScheduleProcessing()
        {
            // Atomically switches 0 to 1. If the flag is already 1, the pending or running drain
            // will pick up this task, because ProcessQueue keeps looping until TryDequeue fails.
            if (Interlocked.CompareExchange(ref _processing, 1, 0) != 0)
            {
                return;
            }

            _runtime.ExecuteOnRhino(() =>
            {
                try
                {
                    ProcessQueue();
                }
                finally
                {
                    // The flag is cleared before IsEmpty is checked. A task enqueued after the
                    // loop's last TryDequeue but before this reset would have seen the flag at 1
                    // and returned, so this recheck is the only thing that schedules a drain for
                    // it.
                    Interlocked.Exchange(ref _processing, 0);
                    if (!_queue.IsEmpty)
                    {
                        ScheduleProcessing();
                    }
                }
            });
        }

        private void ProcessQueue()
        {
            SyncTask task;
            while (_queue.TryDequeue(out task))
            {
                Logger.LogTask(task, "Before import");
                try
                {
                    if (string.Equals(task.Direction, SyncDirection.FromSketchUpView, StringComparison.OrdinalIgnoreCase))
                    {
                        task.State = SyncTaskState.Importing;
                        Logger.Log("Import", "Applying SketchUp view to Rhino");
                        var message = RhinoViewportSyncService.ApplySketchUpView(task.View);
                        // Settings are reloaded for every view task, and a screenshot is only
                        // taken when the setting is on and the SketchUp viewport service reports
                        // it is available.
                        if (SyncSettings.Load().ReturnRenderScreenshot && SketchUpViewportSyncService.IsAvailable)
                        {
                            SketchUpViewportSyncService.CaptureCurrentScreenshot();
                        }
                        task.State = SyncTaskState.Succeeded;
                        _runtime.OnImportCompleted(message);
                    }
                    else if (string.Equals(task.Direction, SyncDirection.RhinoToSketchUp, StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing package throws into the catch below, so the task ends Failed
                        // with ImportFailed and no progress is reported.
                        if (!File.Exists(task.FilePath))
                        {
                            throw new FileNotFoundException("Export file does not exist.", task.FilePath);
                        }

                        task.State = SyncTaskState.Importing;
                        task.Stage = SyncStages.Import;
                        // Progress is reported at a fixed 55 percent, on the Import stage, before
                        // the import call starts.
                        task.ProgressPercent = 55;
                        task.UpdatedAt = DateTimeOffset.UtcNow;
                        _runtime.OnExportProgress(task);
                        Logger.Log("Import", "Importing Rhino exchange package: " + task.FilePath);
                        var message = new SketchUpSceneSyncService().Import(task.FilePath);
                        task.State = SyncTaskState.Succeeded;
                        _runtime.OnImportCompleted(message);
                    }
                    else
                    {
                        // Any other Direction value, including null, passes the file path straight
                        // to SketchUpApi.Import and does not call OnImportCompleted.
                        SketchUpApi.Import(task.FilePath);
                        task.State = SyncTaskState.Succeeded;
                    }
                    Logger.LogTask(task, "After import");
                }
                catch (Exception ex)
                {
                    Logger.LogError("ImportQueue.ProcessItem", ex);
                    task.State = SyncTaskState.Failed;
                    task.Error = new SyncError { Code = SyncErrorCode.ImportFailed, Message = ex.Message };
                    _runtime.OnError(task, ex);
                }
            }
        }
    }
}
