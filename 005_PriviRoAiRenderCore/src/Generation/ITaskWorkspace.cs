/*
 * Manages per-task files, keyed by task id plus creation time. The import methods take a source
 * path into the task's area and return a string for the stored copy. The materialize methods turn
 * a provider result into a stored image or video output. DeleteTaskFilesAsync clears the task's
 * files, so it pairs with ITaskRepository.DeleteAsync.
 */
namespace PriviRo.AiRender.Core.Generation;

using System.Threading;
using System.Threading.Tasks;

public interface ITaskWorkspace
{
    Task<string> ImportInputAsync(string taskId, System.DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken);
    /// <summary>
    /// referenceIndex keeps several reference inputs for one task apart.
    /// </summary>
    Task<string> ImportReferenceInputAsync(string taskId, System.DateTimeOffset createdAtUtc, string sourcePath, int referenceIndex, CancellationToken cancellationToken);
    Task<string> ImportDepthInputAsync(string taskId, System.DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken);
    Task<string> ImportMaskInputAsync(string taskId, System.DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken);
    Task<string> ImportRegionGuideInputAsync(string taskId, System.DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken);
    /// <summary>
    /// Image and video results take the same ProviderResult type but go through separate methods.
    /// </summary>
    Task<string> MaterializeResultAsync(string taskId, System.DateTimeOffset createdAtUtc, ProviderResult result, CancellationToken cancellationToken);
    Task<string> MaterializeVideoResultAsync(string taskId, System.DateTimeOffset createdAtUtc, ProviderResult result, CancellationToken cancellationToken);
    /// <summary>
    /// Removes the task folder with its input copies and results.
    /// </summary>
    Task DeleteTaskFilesAsync(string taskId, System.DateTimeOffset createdAtUtc, CancellationToken cancellationToken);
}
