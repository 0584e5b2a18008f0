/*
 * Persists task records, loads at most a given number of recent ones, and deletes a record by task
 * id plus creation time, the same key ITaskWorkspace uses.
 */
namespace PriviRo.AiRender.Core.Generation;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public interface ITaskRepository
{
    Task SaveAsync(GenerationTaskRecord task, CancellationToken cancellationToken);
    Task<IReadOnlyList<GenerationTaskRecord>> LoadRecentAsync(int maximumCount, CancellationToken cancellationToken);
    Task DeleteAsync(string taskId, System.DateTimeOffset createdAtUtc, CancellationToken cancellationToken);
}
