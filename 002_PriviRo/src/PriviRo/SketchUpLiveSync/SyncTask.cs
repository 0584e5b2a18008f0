/*
 * Defines the record for one sync task between applications and a thread-safe registry for these
 * records. The registry keys each task by its task id and target instance. State changes are
 * allowed only along a fixed transition table, which moves a task forward from Submitted to
 * Succeeded or into one of the failure, cancellation or timeout states. Finalize completes cleanup
 * and may delete the task's temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriviRo.SketchUpLiveSync
{
    public sealed class SyncTask
    {
        public string TaskId { get; set; }
        public string Direction { get; set; }
        public string SourceApplication { get; set; }
        public string SourceVersion { get; set; }
        public int SourceProcessId { get; set; }
        public string SourceInstanceId { get; set; }
        public int TargetProcessId { get; set; }
        public string TargetInstanceId { get; set; }
        public string TargetApplication { get; set; }
        public string FilePath { get; set; }
        public string PayloadType { get; set; }
        public string FileFormat { get; set; }
        public string FileVersion { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public string SourceUnit { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public SyncTaskState State { get; set; }
        public string Stage { get; set; }
        public int ProgressPercent { get; set; }
        /// <summary>
        /// Set only when a transition or Finalize reaches a terminal state. It is null while the
        /// task is still in progress.
        /// </summary>
        public SyncTaskState? TerminalState { get; set; }
        public CleanupState CleanupState { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public SyncError Error { get; set; }
        public int RetryCount { get; set; }
        public ViewSyncData View { get; set; }
    }

    public sealed class TaskManager
    {
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, SyncTask> tasks = new System.Collections.Concurrent.ConcurrentDictionary<string, SyncTask>(StringComparer.Ordinal);
        /// <summary>
        /// The five outcome states have empty sets, so nothing can leave them. Cancelled and
        /// TimedOut can be reached from each of the four in-progress states. The Transition lookup
        /// expects task.State to be one of these nine keys.
        /// </summary>
        static readonly IDictionary<SyncTaskState, HashSet<SyncTaskState>> transitions = new Dictionary<SyncTaskState, HashSet<SyncTaskState>>
        {
            { SyncTaskState.Submitted, Set(SyncTaskState.Preparing, SyncTaskState.Cancelled, SyncTaskState.TimedOut) },
            { SyncTaskState.Preparing, Set(SyncTaskState.Delivered, SyncTaskState.ExportFailed, SyncTaskState.Cancelled, SyncTaskState.TimedOut) },
            { SyncTaskState.Delivered, Set(SyncTaskState.Received, SyncTaskState.ImportFailed, SyncTaskState.Cancelled, SyncTaskState.TimedOut) },
            { SyncTaskState.Received, Set(SyncTaskState.Succeeded, SyncTaskState.ImportFailed, SyncTaskState.Cancelled, SyncTaskState.TimedOut) },
            { SyncTaskState.Succeeded, Set() },
            { SyncTaskState.ExportFailed, Set() },
            { SyncTaskState.ImportFailed, Set() },
            { SyncTaskState.Cancelled, Set() },
            { SyncTaskState.TimedOut, Set() }
        };

        public bool Add(SyncTask task)
        {
            string key = Key(task.TaskId, task.TargetInstanceId);
            // Returns false for a duplicate key and keeps the existing task. Tasks that share an
            // id but have different targets do not collide.
            if (!tasks.TryAdd(key, task))
                return false;
            return true;
        }

        public SyncTask Find(string taskId, string targetInstanceId) { SyncTask value; return tasks.TryGetValue(Key(taskId, targetInstanceId), out value) ? value : null; }

        public bool Transition(SyncTask task, SyncTaskState next, string errorCode = null, string errorMessage = null)
        {
            DateTime now = DateTime.UtcNow;
            SyncTaskState state = task.State;
            if (!transitions[state].Contains(next)) return false;
            task.State = next;
            task.UpdatedAt = now;
            // Overwritten on every successful transition, so a later transition without error
            // details clears an earlier error. ErrorCode and ErrorMessage are not changed here.
            task.Error = errorCode != null || errorMessage != null ? new SyncError { Code = errorCode, Message = errorMessage } : null;
            // On reaching a terminal state, TerminalState records it and CleanupState becomes
            // PendingRelease until Finalize runs.
            if (next.IsTerminal())
            {
                task.TerminalState = next;
                task.CleanupState = CleanupState.PendingRelease;
            }
            return true;
        }

        public IList<SyncTask> Snapshot()
        {
            // Returns a read-only list ordered by CreatedAt. The list is a separate copy, but it
            // still refers to the same SyncTask objects held in the registry.
            return tasks.Values.OrderBy(task => task.CreatedAt).ToList().AsReadOnly();
        }

        public void Finalize(SyncTask task)
        {
            DateTime now = DateTime.UtcNow;
            // Per the table, only Received can move to Succeeded. A task in Delivered, for
            // example, keeps its state but is still marked Completed.
            if (!task.State.IsTerminal() && transitions[task.State].Contains(SyncTaskState.Succeeded))
            {
                task.State = SyncTaskState.Succeeded;
                task.TerminalState = SyncTaskState.Succeeded;
            }
            task.CleanupState = CleanupState.Completed;
            task.UpdatedAt = now;
            // Deletes the file only when its path contains "sus" plus the task id, compared
            // case-insensitively. For TaskId "42" the path must include "sus42".
            if (task.FilePath != null && task.FilePath.IndexOf("sus" + task.TaskId, StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(task.FilePath))
            {
                try { File.Delete(task.FilePath); }
                catch { task.CleanupState = CleanupState.Failed; }
            }
        }

        /// <summary>
        /// A null target becomes an empty string, so task "abc" with no target has the key "abc:".
        /// </summary>
        static string Key(string taskId, string targetInstanceId) { return taskId + ":" + (targetInstanceId ?? string.Empty); }
        static HashSet<SyncTaskState> Set(params SyncTaskState[] values) { return new HashSet<SyncTaskState>(values); }
    }
}
