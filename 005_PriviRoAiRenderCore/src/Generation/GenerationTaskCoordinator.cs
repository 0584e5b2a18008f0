/*
 * Runs one image-generation job from request to finished record and keeps a saved task record in
 * step with each stage. RunImageAsync validates the request, copies every input into a per-task
 * workspace, submits the copies to the provider, then either takes the results returned at
 * submission or polls until the job ends. It saves the results into the workspace. Each state
 * change goes through SaveAndReportAsync, which saves the record and then reports progress.
 * Failures and cancellations after validation end in a saved Failed or Cancelled record rather
 * than an exception. Listing and deleting go through the same repository and workspace.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRo.AiRender.Core.Generation
{
    /// <summary>
    /// Holds no per-job state, so all of a run's progress lives in the GenerationTaskRecord built
    /// inside RunImageAsync.
    /// </summary>
    public sealed class GenerationTaskCoordinator
    {
        private readonly IImageGenerationProvider _provider;
        private readonly IImageRequestValidator _validator;
        private readonly ITaskRepository _repository;
        private readonly ITaskWorkspace _workspace;

        public GenerationTaskCoordinator(
            IImageGenerationProvider provider,
            IImageRequestValidator validator,
            ITaskRepository repository,
            ITaskWorkspace workspace)
        {
            // Each dependency is checked at construction, so later calls can use the fields
            // without null checks.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        }

        /// <summary>
        /// Returns the record in its final state (Completed, Failed or Cancelled) instead of
        /// rethrowing, and the caller must read State to learn the outcome. Only a validation
        /// failure, or a failing save inside a catch block, escapes as an exception.
        /// </summary>
        public async Task<GenerationTaskRecord> RunImageAsync(
            ImageGenerationRequest request,
            IProgress<TaskProgress>? progress,
            CancellationToken cancellationToken)
        {
            var validation = _validator.Validate(request);
            // An invalid request throws before any record exists, so nothing is saved or listed
            // for it.
            if (!validation.IsValid)
            {
                throw new InvalidOperationException(validation.Message);
            }

            // One timestamp fills both CreatedAtUtc and UpdatedAtUtc. Every workspace call
            // receives the same TaskId and CreatedAtUtc pair, and DeleteTaskAsync takes that pair
            // to remove the task later.
            var createdAt = DateTimeOffset.UtcNow;
            var task = new GenerationTaskRecord
            {
                TaskId = Guid.NewGuid().ToString("N"),
                MediaType = GenerationMediaType.Image,
                ProviderId = request.ProviderId,
                ModelId = request.ModelId,
                Prompt = request.Prompt,
                OutputCount = request.OutputCount,
                IsLocalEdit = request.IsLocalEdit,
                RegionBounds = request.RegionBounds,
                UsedNativeMask = request.UseNativeMask,
                State = GenerationTaskState.Preparing,
                CreatedAtUtc = createdAt,
                UpdatedAtUtc = createdAt
            };

            try
            {
                // The Preparing record is saved before any input is copied, so even a failure during
                // import leaves a record to list or delete.
                await SaveAndReportAsync(task, "正在固化输入素材。", progress, cancellationToken).ConfigureAwait(false);

                // A null, empty or whitespace path means the input is absent: no import happens
                // and the record field is not set.
                if (!string.IsNullOrWhiteSpace(request.BaseImagePath))
                {
                    task.InputPath = await _workspace.ImportInputAsync(
                        task.TaskId,
                        task.CreatedAtUtc,
                        request.BaseImagePath,
                        cancellationToken).ConfigureAwait(false);
                }

                if (!string.IsNullOrWhiteSpace(request.DepthImagePath))
                {
                    task.DepthInputPath = await _workspace.ImportDepthInputAsync(
                        task.TaskId,
                        task.CreatedAtUtc,
                        request.DepthImagePath,
                        cancellationToken).ConfigureAwait(false);
                }

                if (!string.IsNullOrWhiteSpace(request.MaskImagePath))
                {
                    task.MaskInputPath = await _workspace.ImportMaskInputAsync(
                        task.TaskId,
                        task.CreatedAtUtc,
                        request.MaskImagePath,
                        cancellationToken).ConfigureAwait(false);
                }

                if (!string.IsNullOrWhiteSpace(request.RegionGuideImagePath))
                {
                    task.RegionGuideInputPath = await _workspace.ImportRegionGuideInputAsync(
                        task.TaskId,
                        task.CreatedAtUtc,
                        request.RegionGuideImagePath,
                        cancellationToken).ConfigureAwait(false);
                }

                // References are imported one at a time with their index. ReferenceInputPaths
                // keeps the request's order, so a request with three references produces entries
                // for indexes 0, 1 and 2.
                for (var index = 0; index < request.ReferenceImagePaths.Count; index++)
                {
                    var referencePath = await _workspace.ImportReferenceInputAsync(
                        task.TaskId,
                        task.CreatedAtUtc,
                        request.ReferenceImagePaths[index],
                        index,
                        cancellationToken).ConfigureAwait(false);
                    task.ReferenceInputPaths.Add(referencePath);
                }

                // Uploading is saved only after every import has succeeded. An import failure
                // jumps to a catch block while the record is still Preparing.
                task.State = GenerationTaskState.Uploading;
                await SaveAndReportAsync(task, "正在提交 Seedream 图片生成请求。", progress, cancellationToken).ConfigureAwait(false);

                // The provider receives the workspace copies, not the caller's original paths. An
                // absent copy becomes an empty string, which the checks above also treat as no
                // input.
                var providerRequest = new ImageGenerationRequest
                {
                    ProviderId = request.ProviderId,
                    ModelId = request.ModelId,
                    Prompt = request.Prompt,
                    BaseImagePath = task.InputPath ?? string.Empty,
                    DepthImagePath = task.DepthInputPath ?? string.Empty,
                    IsLocalEdit = request.IsLocalEdit,
                    MaskImagePath = task.MaskInputPath ?? string.Empty,
                    RegionGuideImagePath = task.RegionGuideInputPath ?? string.Empty,
                    RegionBounds = task.RegionBounds ?? string.Empty,
                    UseNativeMask = request.UseNativeMask,
                    ReferenceImagePaths = task.ReferenceInputPaths.ToArray(),
                    OutputSize = request.OutputSize,
                    ProviderResolutionValue = request.ProviderResolutionValue,
                    OutputCount = request.OutputCount,
                    ClientRequestId = request.ClientRequestId
                };

                // RemoteJobId is set right after submission. The cancellation handler relies on it
                // to decide whether there is a remote job to cancel.
                var submission = await _provider.SubmitAsync(providerRequest, cancellationToken).ConfigureAwait(false);
                task.RemoteJobId = submission.RemoteJobId;
                // A synchronous result skips polling and goes straight to Downloading, using
                // submission.Results.
                task.State = submission.IsCompletedSynchronously ? GenerationTaskState.Downloading : GenerationTaskState.Queued;
                await SaveAndReportAsync(task, "任务已提交。", progress, cancellationToken).ConfigureAwait(false);

                // Both branches assign this value, because the polling loop leaves only through
                // the break that follows the assignment.
                IReadOnlyList<ProviderResult> providerResults;
                if (submission.IsCompletedSynchronously)
                {
                    providerResults = submission.Results;
                }
                else
                {
                    // Polls until the remote job reaches Completed, Failed or Cancelled; there is
                    // no attempt limit, so only those states or cancellation end the loop.
                    while (true)
                    {
                        // Checked before each status request, so a cancellation arriving during a
                        // save is seen without waiting for another delay.
                        cancellationToken.ThrowIfCancellationRequested();
                        var snapshot = await _provider.GetStatusAsync(submission.RemoteJobId, cancellationToken).ConfigureAwait(false);

                        // Failure code and message fall back to fixed text when the provider gives
                        // none. The resulting exception is handled by the general catch, which
                        // saves a Failed record.
                        if (snapshot.State == ProviderJobState.Failed)
                        {
                            throw new ProviderRequestException(
                                snapshot.FailureCode ?? "ProviderFailed",
                                snapshot.FailureMessage ?? "供应商任务失败。",
                                isRetryable: false);
                        }

                        if (snapshot.State == ProviderJobState.Cancelled)
                        {
                            // Raised as OperationCanceledException so that a provider-side cancel
                            // goes through the same handler as a local one.
                            throw new OperationCanceledException("供应商已取消任务。", cancellationToken);
                        }

                        if (snapshot.State == ProviderJobState.Completed)
                        {
                            providerResults = snapshot.Results;
                            break;
                        }

                        // Any non-terminal state other than Generating is recorded as Queued.
                        task.State = snapshot.State == ProviderJobState.Generating
                            ? GenerationTaskState.Generating
                            : GenerationTaskState.Queued;
                        task.Progress01 = snapshot.Progress01;
                        await SaveAndReportAsync(task, "图片生成处理中。", progress, cancellationToken).ConfigureAwait(false);

                        // Falls back to 250 ms when the provider suggests no delay. The token is
                        // passed in, so cancelling interrupts the wait.
                        var delay = snapshot.SuggestedPollDelay ?? TimeSpan.FromMilliseconds(250);
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    }
                }

                // The synchronous path was already saved as Downloading at submission. This save
                // adds the fixed 0.95 progress before files are written.
                task.State = GenerationTaskState.Downloading;
                task.Progress01 = 0.95;
                await SaveAndReportAsync(task, "正在保存生成结果。", progress, cancellationToken).ConfigureAwait(false);

                var materializedResults = new List<GenerationResult>();
                // Results are saved one by one. If the third of four throws, the first two files
                // remain in the workspace and the record ends Failed with no Results.
                foreach (var providerResult in providerResults)
                {
                    var mediaPath = await _workspace.MaterializeResultAsync(
                        task.TaskId,
                        task.CreatedAtUtc,
                        providerResult,
                        cancellationToken).ConfigureAwait(false);

                    materializedResults.Add(new GenerationResult
                    {
                        ResultId = providerResult.ResultId,
                        MediaPath = mediaPath,
                        Width = providerResult.Width,
                        Height = providerResult.Height
                    });
                }

                // An empty provider list counts as a failure with code EmptyResult, so a Completed
                // record always has at least one result.
                if (materializedResults.Count == 0)
                {
                    throw new ProviderRequestException("EmptyResult", "供应商没有返回任何图片结果。", isRetryable: false);
                }

                // Results are attached only after every file is saved, so a record never lists a
                // partial set.
                task.Results = materializedResults;
                task.State = GenerationTaskState.Completed;
                task.Progress01 = 1.0;
                await SaveAndReportAsync(task, "图片生成完成。", progress, cancellationToken).ConfigureAwait(false);
                return task;
            }
            catch (OperationCanceledException)
            {
                // Reached by a caller's cancellation token and also when the service reports the
                // job as canceled. Saves and the remote cancel use CancellationToken.None from
                // here on, so an already-cancelled token cannot abort recording the Cancelled
                // state.
                task.State = GenerationTaskState.CancelRequested;
                // Task.Delay cancellation raises TaskCanceledException, a subclass of
                // OperationCanceledException, so it is handled here as well.
                await SaveAndReportAsync(task, "正在取消任务。", progress, CancellationToken.None).ConfigureAwait(false);
                // RemoteJobId is empty if cancellation came before submission returned, and in
                // that case only the local record is updated.
                if (!string.IsNullOrWhiteSpace(task.RemoteJobId))
                {
                    try
                    {
                        await _provider.CancelAsync(task.RemoteJobId!, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A remote cancellation failure ends as a Failed record, not as Cancelled.
                        task.State = GenerationTaskState.Failed;
                        task.Progress01 = null;
                        // A ProviderRequestException keeps its own code, and any other exception
                        // type is recorded as "Unexpected".
                        task.FailureCode = ex is ProviderRequestException providerError ? providerError.Code : "Unexpected";
                        task.FailureMessage = $"本地已停止等待，但远端任务无法取消：{ex.Message}";
                        await SaveAndReportAsync(task, task.FailureMessage, progress, CancellationToken.None).ConfigureAwait(false);
                        return task;
                    }
                }

                task.State = GenerationTaskState.Cancelled;
                task.Progress01 = null;
                await SaveAndReportAsync(task, "任务已取消。", progress, CancellationToken.None).ConfigureAwait(false);
                return task;
            }
            catch (Exception ex)
            {
                // Handles every other exception, including import, submission, status, download
                // and save failures. Saving uses CancellationToken.None so the Failed record is
                // written even if the token is cancelled.
                task.State = GenerationTaskState.Failed;
                task.Progress01 = null;
                // A ProviderRequestException with code EmptyResult is saved as FailureCode
                // "EmptyResult", and an IOException is saved as "Unexpected".
                task.FailureCode = ex is ProviderRequestException providerError ? providerError.Code : "Unexpected";
                task.FailureMessage = ex.Message;
                await SaveAndReportAsync(task, $"任务失败：{ex.Message}", progress, CancellationToken.None).ConfigureAwait(false);
                return task;
            }
        }

        public Task<IReadOnlyList<GenerationTaskRecord>> LoadRecentTasksAsync(
            int maximumCount,
            CancellationToken cancellationToken)
        {
            // Zero or a negative count throws before the repository is called, so LoadRecentAsync
            // only ever receives counts of 1 or more.
            if (maximumCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumCount));
            }

            // The repository's task is returned directly, without awaiting here.
            return _repository.LoadRecentAsync(maximumCount, cancellationToken);
        }

        public async Task DeleteTaskAsync(
            string taskId,
            DateTimeOffset createdAtUtc,
            CancellationToken cancellationToken)
        {
            // The record is deleted before the files. If the record deletion throws, the files are
            // left untouched.
            await _repository.DeleteAsync(taskId, createdAtUtc, cancellationToken).ConfigureAwait(false);
            await _workspace.DeleteTaskFilesAsync(taskId, createdAtUtc, cancellationToken).ConfigureAwait(false);
        }

        private async Task SaveAndReportAsync(
            GenerationTaskRecord task,
            string message,
            IProgress<TaskProgress>? progress,
            CancellationToken cancellationToken)
        {
            // UpdatedAtUtc is refreshed on every save, including repeated polling saves whose
            // state does not change.
            task.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await _repository.SaveAsync(task, cancellationToken).ConfigureAwait(false);
            // Progress is reported only after the save succeeds, so a listener never sees a state
            // the repository lacks. When progress is null, the record is saved and nothing is
            // reported.
            progress?.Report(new TaskProgress(task.TaskId, task.State, task.Progress01, message));
        }
    }
}
