/*
 * Stores generation task records as one JSON array in a single file. Each public method first
 * takes a one-slot semaphore, then runs its file work on the thread pool under the caller-supplied
 * lock object. SaveAsync and DeleteAsync read the whole list, change it in memory, and write it to
 * a ".tmp" file that is copied over the real file. Every read turns string CreatedAtUtc values
 * into round-trip form and drops credential and raw response fields before deserializing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriviRo.AiRender.Core.Generation;

namespace Analysis
{
    internal sealed class JsonTaskRepository : ITaskRepository
    {
        private readonly string _filePath;
        /// <summary>
        /// Supplied by the caller, so other code may share it. SaveCore and DeleteAsync hold it
        /// when they call ReadRecent, which locks it again; that works because Monitor locks are
        /// reentrant on the same thread, and each Task.Run lambda runs on one thread.
        /// </summary>
        private readonly object _gate;
        private readonly JsonSerializer _serializer;
        /// <summary>
        /// Lets only one async call on this instance run at a time. WaitAsync sits outside the try,
        /// so Release runs only after a successful wait; a cancelled wait throws and releases
        /// nothing.
        /// </summary>
        private readonly SemaphoreSlim _asyncGate;

        public JsonTaskRepository(string filePath, object gate)
        {
            _filePath = filePath;
            _gate = gate;
            _serializer = new JsonSerializer { Formatting = Formatting.Indented };
            _asyncGate = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Seeds a missing file with an empty array, so the parse in ReadRecent succeeds on first
        /// use.
        /// </summary>
        private void EnsureFileExists()
        {
            string directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            if (!File.Exists(_filePath))
                File.WriteAllText(_filePath, new JArray().ToString(Formatting.Indented));
        }

        public async Task SaveAsync(GenerationTaskRecord task, CancellationToken cancellationToken)
        {
            await _asyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await Task.Run(() => SaveCore(task), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _asyncGate.Release();
            }
        }

        public async Task<IReadOnlyList<GenerationTaskRecord>> LoadRecentAsync(int maximumCount, CancellationToken cancellationToken)
        {
            await _asyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await Task.Run(() => ReadRecent(maximumCount, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _asyncGate.Release();
            }
        }

        public async Task DeleteAsync(string taskId, DateTimeOffset createdAtUtc, CancellationToken cancellationToken)
        {
            await _asyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    lock (_gate)
                    {
                        EnsureFileExists();
                        List<GenerationTaskRecord> kept = new List<GenerationTaskRecord>();
                        // Reads every record, using int.MaxValue as the cap. A record is dropped
                        // only when both the ordinal id and CreatedAtUtc match.
                        // DateTimeOffset.Equals compares instants, so the same moment stored with
                        // a different offset still matches.
                        foreach (GenerationTaskRecord task in ReadRecent(int.MaxValue, cancellationToken))
                        {
                            if (!(string.Equals(task.TaskId, taskId, StringComparison.Ordinal) &&
                                  task.CreatedAtUtc.Equals(createdAtUtc)))
                                kept.Add(task);
                        }
                        // After cancellation ReadRecent may have stopped early and returned a
                        // partial list. Returning here keeps that truncated list from overwriting
                        // the file.
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        JArray array = new JArray();
                        foreach (GenerationTaskRecord task in kept)
                            array.Add(JObject.FromObject(task));
                        string directory = Path.GetDirectoryName(_filePath);
                        // For example, tasks.json is staged as tasks.json.tmp in the same
                        // directory.
                        string temporaryPath = Path.Combine(directory, Path.GetFileName(_filePath) + ".tmp");
                        File.WriteAllText(temporaryPath, array.ToString(Formatting.Indented));
                        File.Copy(temporaryPath, _filePath, true);
                        File.Delete(temporaryPath);
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _asyncGate.Release();
            }
        }

        private IReadOnlyList<GenerationTaskRecord> ReadRecent(int maximumCount, CancellationToken cancellationToken)
        {
            lock (_gate)
            {
                EnsureFileExists();
                string json = File.ReadAllText(_filePath);
                // A file holding only whitespace counts as an empty list.
                JArray array = string.IsNullOrWhiteSpace(json) ? new JArray() : JArray.Parse(json);
                List<GenerationTaskRecord> result = new List<GenerationTaskRecord>();
                for (int index = 0; index < array.Count && !cancellationToken.IsCancellationRequested; index++)
                {
                    // Array elements that are not objects are skipped, not treated as errors.
                    JObject value = array[index] as JObject;
                    if (value == null)
                        continue;

                    // Must run before ToObject so the date string is already in round-trip form
                    // when it is deserialized.
                    Normalize(value, TaskRepositoryFields.CreatedAtUtc);
                    // JObject.Remove is case-sensitive, so both the camel-case and Pascal-case
                    // spellings are removed.
                    value.Remove("apiCredential");
                    value.Remove("ApiCredential");
                    value.Remove("rawResponseJson");
                    value.Remove("RawResponseJson");
                    result.Add(value.ToObject<GenerationTaskRecord>(_serializer));
                }
                // Newest first. Take returns an empty list when maximumCount is zero or negative.
                return result
                    .OrderByDescending(match => match.CreatedAtUtc)
                    .Take(maximumCount)
                    .ToList();
            }
        }

        private void SaveCore(GenerationTaskRecord task)
        {
            lock (_gate)
            {
                EnsureFileExists();
                // Uses CancellationToken.None so the full list is always read. Other records are
                // rebuilt from the stripped copies, so their credential and raw response values
                // are not written back.
                List<GenerationTaskRecord> tasks = ReadRecent(int.MaxValue, CancellationToken.None).ToList();
                // A stored record with the same task id is replaced, so the file keeps each task's
                // latest state.
                tasks.RemoveAll(match => Matches(match.TaskId, task));
                // Position in the file does not matter, because reads sort by CreatedAtUtc.
                tasks.Add(task);
                JArray array = new JArray();
                foreach (GenerationTaskRecord item in tasks)
                    array.Add(JObject.FromObject(item));
                string directory = Path.GetDirectoryName(_filePath);
                string temporaryPath = Path.Combine(directory, Path.GetFileName(_filePath) + ".tmp");
                File.WriteAllText(temporaryPath, array.ToString(Formatting.Indented));
                File.Copy(temporaryPath, _filePath, true);
                File.Delete(temporaryPath);
            }
        }

        private void Normalize(JObject value, string name)
        {
            // Values that are missing or not strings, such as dates already stored as JSON dates,
            // are left unchanged.
            if (value[name] == null || value[name].Type != JTokenType.String)
                return;
            string raw = value.Value<string>(name).Trim();
            DateTimeOffset parsed;
            // Tries the invariant culture first, then the current culture. AssumeUniversal gives
            // text with no offset an offset of +00:00. Text that neither culture can parse stays
            // as it is.
            if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out parsed) ||
                DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
                value[name] = parsed.ToString("O");
        }

        private bool Matches(string taskId, GenerationTaskRecord task)
        {
            // Ordinal comparison, so "a1" and "A1" are different tasks.
            return string.Equals(taskId, task.TaskId, StringComparison.Ordinal);
        }
    }
}
