/*
 * Lays out each generation task's files on disk under one folder per task, with copied inputs
 * under "input" and downloaded results under "results". The folder name is derived from the
 * creation time and the task id on every call, so a caller must pass the same pair for all calls
 * on one task, or the files end up in different folders. The import methods copy a source file
 * under a fixed role name such as "base" or "mask"; the materialize methods download a provider
 * result through the shared HttpClient. DeleteTaskFilesAsync removes a task's whole folder, inputs
 * and results together.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo
{
    /// <summary>
    /// One folder per task, named by its creation time (UTC) and id: input copies under "input",
    /// downloaded results under "results".
    /// </summary>
    public sealed class TaskWorkspace : ITaskWorkspace
    {
        private readonly string _rootFolder;
        private readonly HttpClient _httpClient;

        public TaskWorkspace(string rootFolder, HttpClient httpClient)
        {
            // Null arguments fail here rather than later at the first file or network call.
            _rootFolder = rootFolder ?? throw new ArgumentNullException(nameof(rootFolder));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public Task<string> ImportInputAsync(string taskId, DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken) =>
            CopyInputAsync(taskId, createdAtUtc, sourcePath, "base", cancellationToken);

        /// <summary>
        /// The index is zero-based and is written one-based with two digits: index 0 gives
        /// "reference-01", index 11 gives "reference-12".
        /// </summary>
        public Task<string> ImportReferenceInputAsync(string taskId, DateTimeOffset createdAtUtc, string sourcePath, int referenceIndex, CancellationToken cancellationToken) =>
            CopyInputAsync(taskId, createdAtUtc, sourcePath, "reference-" + (referenceIndex + 1).ToString("00", CultureInfo.InvariantCulture), cancellationToken);

        public Task<string> ImportDepthInputAsync(string taskId, DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken) =>
            CopyInputAsync(taskId, createdAtUtc, sourcePath, "depth", cancellationToken);

        public Task<string> ImportMaskInputAsync(string taskId, DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken) =>
            CopyInputAsync(taskId, createdAtUtc, sourcePath, "mask", cancellationToken);

        public Task<string> ImportRegionGuideInputAsync(string taskId, DateTimeOffset createdAtUtc, string sourcePath, CancellationToken cancellationToken) =>
            CopyInputAsync(taskId, createdAtUtc, sourcePath, "region-guide", cancellationToken);

        /// <summary>
        /// The file keeps the extension of the result address; one without a known image extension is
        /// saved as PNG.
        /// </summary>
        public Task<string> MaterializeResultAsync(string taskId, DateTimeOffset createdAtUtc, ProviderResult result, CancellationToken cancellationToken)
        {
            // The extension comes from the URI path without its query and is lower-cased, so
            // ".../a.JPG?x=1" gives ".jpg"; ".gif" or no extension gives ".png", and only the name
            // is changed, never the bytes.
            string extension = Path.GetExtension(result.SourceUri.AbsolutePath).ToLowerInvariant();
            return DownloadAsync(taskId, createdAtUtc, result, extension is ".png" or ".jpg" or ".jpeg" or ".webp" ? extension : ".png", cancellationToken);
        }

        /// <summary>
        /// Videos are always saved as ".mp4", and that extension is what makes DownloadAsync check
        /// the MP4 header.
        /// </summary>
        public Task<string> MaterializeVideoResultAsync(string taskId, DateTimeOffset createdAtUtc, ProviderResult result, CancellationToken cancellationToken) =>
            DownloadAsync(taskId, createdAtUtc, result, ".mp4", cancellationToken);

        public Task DeleteTaskFilesAsync(string taskId, DateTimeOffset createdAtUtc, CancellationToken cancellationToken)
        {
            string folder = TaskFolder(taskId, createdAtUtc);
            // Deleting a task that has no folder is not an error.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            return Task.CompletedTask;
        }

        private string TaskFolder(string taskId, DateTimeOffset createdAtUtc) =>
            Path.Combine(_rootFolder, createdAtUtc.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + taskId);

        private async Task<string> CopyInputAsync(string taskId, DateTimeOffset createdAtUtc, string sourcePath, string name, CancellationToken cancellationToken)
        {
            string folder = Path.Combine(TaskFolder(taskId, createdAtUtc), "input");
            Directory.CreateDirectory(folder);
            // The lower-cased source extension is kept; the same role name with the same extension
            // overwrites the earlier copy because of FileMode.Create.
            string target = Path.Combine(folder, name + Path.GetExtension(sourcePath).ToLowerInvariant());
            // The source is opened with shared read so other readers are not blocked; both streams
            // are asynchronous with an 81920-byte buffer.
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            using (var copy = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                await source.CopyToAsync(copy, 81920, cancellationToken).ConfigureAwait(false);
            }
            return target;
        }

        /// <summary>
        /// A video must start as an MP4 does: a box whose type, at bytes 4 to 8, is "ftyp".
        /// </summary>
        private async Task<string> DownloadAsync(string taskId, DateTimeOffset createdAtUtc, ProviderResult result, string extension, CancellationToken cancellationToken)
        {
            byte[] bytes;
            // The whole body is read into memory before any check, so a failed or invalid download
            // writes nothing to the results folder.
            using (HttpResponseMessage response = await _httpClient.GetAsync(result.SourceUri, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new ProviderRequestException("DownloadFailed", string.Format(CultureInfo.InvariantCulture, "生成结果下载失败（HTTP {0}）。", (int)response.StatusCode), true);
                }
                bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            // Fewer than 8 bytes fails at once, before bytes 4 to 7 are read as ASCII.
            if (extension == ".mp4" && (bytes.Length < 8 || Encoding.ASCII.GetString(bytes, 4, 4) != "ftyp"))
            {
                throw new ProviderRequestException("InvalidVideo", "下载的视频不是有效的 MP4 文件。");
            }

            string folder = Path.Combine(TaskFolder(taskId, createdAtUtc), "results");
            Directory.CreateDirectory(folder);
            string name = result.ResultId;
            // Every character not allowed in a file name, path separators included, becomes '_',
            // so the provider's id stays a single file name inside "results".
            foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
            string target = Path.Combine(folder, name + extension);
            // A result downloaded again under the same id overwrites the earlier file.
            File.WriteAllBytes(target, bytes);
            return target;
        }
    }
}
