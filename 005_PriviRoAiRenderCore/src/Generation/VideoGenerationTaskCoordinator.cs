/*
 * Runs image-to-video generation jobs against a remote provider and keeps a persisted task record
 * in step with each stage. A new run validates the request, copies the first-frame image into the
 * task workspace, submits it, polls until the job ends, then downloads the first result. Resume
 * picks up a stored task from its remote job id with a single status check. Both entry points
 * share one semaphore, so only one run or resume executes at a time on an instance. Every state
 * change goes through SaveAndReportAsync, and the same record object is mutated and returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRo.AiRender.Core.Generation;

public sealed class VideoGenerationTaskCoordinator
{
    private readonly IVideoGenerationProvider _provider;
    private readonly ITaskRepository _repository;
    private readonly ITaskWorkspace _workspace;
    /// <summary>
    /// The semaphore has a capacity of one, so it serializes RunVideoAsync and ResumeVideoAsync on
    /// this instance only; it does nothing across processes, which is what the recovery lease file
    /// is for.
    /// </summary>
    private readonly SemaphoreSlim _executionSlot = new(1, 1);

    public VideoGenerationTaskCoordinator(
        IVideoGenerationProvider provider,
        ITaskRepository repository,
        ITaskWorkspace workspace)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
    }

    public async Task<GenerationTaskRecord> RunVideoAsync(
        VideoGenerationRequest request,
        IProgress<TaskProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Validation runs before waiting on the slot, so a bad request throws at once instead of
        // queuing behind another job, and these exceptions are not turned into a failed record.
        ValidateRequest(request);
        // The wait sits outside the try, so the finally only releases a slot that was actually
        // taken; being cancelled while waiting throws without releasing.
        await _executionSlot.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // RunInsideSlotAsync turns later failures and cancellation into a returned record, so
            // callers read the outcome from its State rather than catching.
            return await RunInsideSlotAsync(request, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _executionSlot.Release();
        }
    }

    /// <summary>
    /// A task is resumable only if it is a video task, has a remote job id, and was stopped while
    /// waiting, running or downloading; Downloading is included so a download cut off part
    /// way is fetched again.
    /// </summary>
    public static bool CanResume(GenerationTaskRecord? task)
    {
        return task is not null
            && task.MediaType == GenerationMediaType.Video
            && !string.IsNullOrWhiteSpace(task.RemoteJobId)
            && (task.State is GenerationTaskState.Queued
                or GenerationTaskState.Generating
                || task.State == GenerationTaskState.Downloading);
    }

    public async Task<GenerationTaskRecord> ResumeVideoAsync(
        GenerationTaskRecord task,
        IProgress<TaskProgress>? progress,
        CancellationToken cancellationToken)
    {
        await _executionSlot.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using FileStream? recoveryLease = TryAcquireRecoveryLease(task);
            // The using declaration holds the lease until the method returns, and DeleteOnClose
            // removes the lock file then. A null lease means another holder has it or the task
            // folder cannot be found, and the task is returned untouched without contacting the
            // provider.
            if (recoveryLease is null)
            {
                return task;
            }
            // Only one status query is made here, with no polling; a job that is still running
            // just has its state recorded and is left for a later resume.
            ProviderJobSnapshot snapshot = await _provider.GetStatusAsync(task.RemoteJobId!, cancellationToken)
                .ConfigureAwait(false);
            IReadOnlyList<ProviderResult> results;
            if (snapshot.State == ProviderJobState.Completed)
            {
                results = snapshot.Results;
            }
            else
            {
                // Unknown provider states map to Queued, which keeps the record acceptable to
                // CanResume; Progress01 is left as it was.
                task.State = snapshot.State switch
                {
                    ProviderJobState.Queued => GenerationTaskState.Queued,
                    ProviderJobState.Generating => GenerationTaskState.Generating,
                    ProviderJobState.Cancelled => GenerationTaskState.Cancelled,
                    ProviderJobState.Failed => GenerationTaskState.Failed,
                    ProviderJobState.TimedOut => GenerationTaskState.TimedOut,
                    _ => GenerationTaskState.Queued
                };
                task.FailureCode = snapshot.FailureCode;
                task.FailureMessage = snapshot.FailureMessage;
                await SaveAndReportAsync(task, "正在查询 Seedance 视频任务状态。", progress, cancellationToken).ConfigureAwait(false);
                return task;
            }

            // Unlike the new-run path, which throws, this path writes an empty completed result
            // straight to the record as a failure, because this method has no catch that would do
            // it; exceptions here propagate to the caller.
            if (results.Count == 0)
            {
                task.State = GenerationTaskState.Failed;
                task.Progress01 = null;
                task.FailureCode = "EmptyResult";
                task.FailureMessage = "Seedance 没有返回视频结果。";
                await SaveAndReportAsync(task, task.FailureMessage, progress, cancellationToken).ConfigureAwait(false);
                return task;
            }
            // Downloading is saved before the file is fetched, so if materializing fails or the
            // process stops, CanResume still accepts the record and a later resume downloads
            // again.
            task.State = GenerationTaskState.Downloading;
            task.Progress01 = 0.95;
            await SaveAndReportAsync(task, "正在下载并校验 MP4 视频。", progress, cancellationToken).ConfigureAwait(false);
            // Only the first provider result is materialized, and Results is replaced rather than
            // appended, so the record ends with exactly one result.
            string mediaPath = await _workspace.MaterializeVideoResultAsync(task.TaskId, task.CreatedAtUtc, results[0], cancellationToken)
                .ConfigureAwait(false);
            task.Results = [new GenerationResult { ResultId = results[0].ResultId, MediaPath = mediaPath }];
            task.State = GenerationTaskState.Completed;
            task.Progress01 = 1;
            await SaveAndReportAsync(task, "视频生成完成。", progress, cancellationToken).ConfigureAwait(false);
            return task;
        }
        finally
        {
            _executionSlot.Release();
        }
    }

    /// <summary>
    /// The task root is the parent of the folder holding InputPath: an input at
    /// /ws/abc/input/frame.png gives the lock file /ws/abc/.video-recovery.lock. FileShare.None
    /// makes a second open, from this or another process, fail with IOException, which returns
    /// null.
    /// </summary>
    private static FileStream? TryAcquireRecoveryLease(GenerationTaskRecord task)
    {
        try
        {
            string? taskDirectory = Path.GetDirectoryName(task.InputPath);
            string? taskRoot = string.IsNullOrWhiteSpace(taskDirectory) ? null : Directory.GetParent(taskDirectory)?.FullName;
            // An empty InputPath, a path with no parent folder, or a root that no longer exists
            // yields no lease, so resume does nothing.
            if (string.IsNullOrWhiteSpace(taskRoot) || !Directory.Exists(taskRoot))
            {
                return null;
            }
            string leasePath = Path.Combine(taskRoot, ".video-recovery.lock");
            return new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            // Do not steal a non-reentrant cross-process lease by deleting it.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied on the lock path also means the task is skipped rather than resumed.
            return null;
        }
    }

    private async Task<GenerationTaskRecord> RunInsideSlotAsync(
        VideoGenerationRequest request,
        IProgress<TaskProgress>? progress,
        CancellationToken cancellationToken)
    {
        DateTimeOffset createdAt = DateTimeOffset.UtcNow;
        GenerationTaskRecord task = new()
        {
            TaskId = Guid.NewGuid().ToString("N"),
            MediaType = GenerationMediaType.Video,
            ProviderId = request.ProviderId,
            ModelId = request.ModelId,
            Prompt = request.Prompt,
            OutputCount = 1,
            AspectRatio = request.AspectRatio,
            Resolution = request.Resolution,
            DurationSeconds = request.DurationSeconds,
            ReferenceVideoUrl = request.ReferenceVideoUrl,
            GenerateAudio = request.GenerateAudio,
            State = GenerationTaskState.Preparing,
            CreatedAtUtc = createdAt,
            UpdatedAtUtc = createdAt
        };

        try
        {
            // The Preparing record is saved before the image import, so a record exists even if
            // the import or anything later fails; OutputCount is fixed at 1 because only one video
            // result is kept.
            await SaveAndReportAsync(task, "正在固化视频首帧。", progress, cancellationToken).ConfigureAwait(false);
            task.InputPath = await _workspace.ImportInputAsync(task.TaskId, task.CreatedAtUtc,
                request.FirstFrameImagePath!, cancellationToken).ConfigureAwait(false);
            task.State = GenerationTaskState.Uploading;
            await SaveAndReportAsync(task, "正在提交 Seedance 视频任务。", progress, cancellationToken).ConfigureAwait(false);

            // The submitted request points at the workspace copy of the first frame, not the
            // caller's original path; the other fields pass through unchanged.
            ProviderSubmission submission = await _provider.SubmitAsync(new VideoGenerationRequest
            {
                ProviderId = request.ProviderId,
                ModelId = request.ModelId,
                Prompt = request.Prompt,
                FirstFrameImagePath = task.InputPath,
                ReferenceVideoUrl = request.ReferenceVideoUrl,
                GenerateAudio = request.GenerateAudio,
                AspectRatio = request.AspectRatio,
                Resolution = request.Resolution,
                DurationSeconds = request.DurationSeconds,
                ClientRequestId = request.ClientRequestId
            }, cancellationToken).ConfigureAwait(false);
            task.RemoteJobId = submission.RemoteJobId;
            task.State = GenerationTaskState.Queued;
            // Once RemoteJobId is saved with state Queued, the record satisfies CanResume, so a
            // crash from here on can be recovered by ResumeVideoAsync.
            await SaveAndReportAsync(task, "Seedance 任务已提交，正在排队。", progress, cancellationToken).ConfigureAwait(false);

            IReadOnlyList<ProviderResult> results = [];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ProviderJobSnapshot snapshot = await _provider.GetStatusAsync(task.RemoteJobId!, cancellationToken).ConfigureAwait(false);
                // A provider failure becomes a non-retryable ProviderRequestException, with a
                // fallback code and message when the snapshot has none, and the general catch
                // below records it.
                if (snapshot.State == ProviderJobState.Failed)
                {
                    throw new ProviderRequestException(snapshot.FailureCode ?? "ProviderFailed",
                        snapshot.FailureMessage ?? "Seedance 视频任务失败。", isRetryable: false);
                }
                // Provider-side cancellation is routed through the same catch as local
                // cancellation, so it also leads to a CancelAsync call for the job id.
                if (snapshot.State == ProviderJobState.Cancelled)
                {
                    throw new OperationCanceledException("供应商已取消视频任务。", cancellationToken);
                }
                if (snapshot.State == ProviderJobState.Completed)
                {
                    results = snapshot.Results;
                    break;
                }
                // Queued stays Queued; any other state that reaches this point is recorded as
                // Generating.
                task.State = snapshot.State == ProviderJobState.Queued
                    ? GenerationTaskState.Queued
                    : GenerationTaskState.Generating;
                task.Progress01 = snapshot.Progress01;
                await SaveAndReportAsync(task, "Seedance 视频生成处理中。", progress, cancellationToken).ConfigureAwait(false);
                // The provider's suggested delay wins, and without one the loop waits 5 seconds. A
                // cancelled token interrupts the wait with a TaskCanceledException, which the
                // OperationCanceledException catch handles.
                await Task.Delay(snapshot.SuggestedPollDelay ?? TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
            // A completed job with no results is raised as an exception, so the general catch
            // records it as Failed.
            if (results.Count == 0)
            {
                throw new ProviderRequestException("EmptyResult", "Seedance 没有返回视频结果。", isRetryable: false);
            }

            task.State = GenerationTaskState.Downloading;
            // Progress is pinned at 0.95 while downloading and is set to 1 only after the file has
            // been materialized.
            task.Progress01 = 0.95;
            await SaveAndReportAsync(task, "正在下载并校验 MP4 视频。", progress, cancellationToken).ConfigureAwait(false);
            string mediaPath = await _workspace.MaterializeVideoResultAsync(task.TaskId, task.CreatedAtUtc, results[0], cancellationToken)
                .ConfigureAwait(false);
            task.Results = [new GenerationResult { ResultId = results[0].ResultId, MediaPath = mediaPath }];
            task.State = GenerationTaskState.Completed;
            task.Progress01 = 1;
            await SaveAndReportAsync(task, "视频生成完成。", progress, cancellationToken).ConfigureAwait(false);
            return task;
        }
        catch (OperationCanceledException)
        {
            // Every save in both catch blocks uses CancellationToken.None, because the caller's
            // token may already be cancelled and would abort the final write.
            task.State = GenerationTaskState.CancelRequested;
            await SaveAndReportAsync(task, "正在请求取消视频任务。", progress, CancellationToken.None).ConfigureAwait(false);
            // Without a remote job id, as when cancellation comes before submission returns,
            // nothing is cancelled remotely and the task goes straight to Cancelled.
            if (!string.IsNullOrWhiteSpace(task.RemoteJobId))
            {
                try
                {
                    await _provider.CancelAsync(task.RemoteJobId!, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A remote cancellation failure, a network failure included, must not
                    // masquerade as a successful final cancellation.
                    task.State = GenerationTaskState.Failed;
                    task.FailureCode = ex is ProviderRequestException providerError ? providerError.Code : "Unexpected";
                    task.FailureMessage = $"本地已停止等待，但远端任务无法取消：{ex.Message}";
                    await SaveAndReportAsync(task, task.FailureMessage, progress, CancellationToken.None).ConfigureAwait(false);
                    return task;
                }
            }
            task.State = GenerationTaskState.Cancelled;
            task.Progress01 = null;
            await SaveAndReportAsync(task, "视频任务已取消。", progress, CancellationToken.None).ConfigureAwait(false);
            return task;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a provider failure or a workspace error, is folded into
            // a Failed record and returned instead of rethrown. A ProviderRequestException keeps
            // its Code; everything else is recorded as Unexpected.
            task.State = GenerationTaskState.Failed;
            task.Progress01 = null;
            task.FailureCode = ex is ProviderRequestException providerError ? providerError.Code : "Unexpected";
            task.FailureMessage = ex.Message;
            await SaveAndReportAsync(task, $"视频任务失败：{ex.Message}", progress, CancellationToken.None).ConfigureAwait(false);
            return task;
        }
    }

    private async Task SaveAndReportAsync(
        GenerationTaskRecord task,
        string message,
        IProgress<TaskProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Saving comes before reporting, so a progress report never describes a state that was not
        // persisted, and if the save throws, nothing is reported.
        task.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await _repository.SaveAsync(task, cancellationToken).ConfigureAwait(false);
        progress?.Report(new TaskProgress(task.TaskId, task.State, task.Progress01, message));
    }

    private static void ValidateRequest(VideoGenerationRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.ProviderId))
        {
            throw new InvalidOperationException("视频 Provider 未指定。");
        }
        if (string.IsNullOrWhiteSpace(request.ModelId))
        {
            throw new InvalidOperationException("请选择 Seedance 模型。");
        }
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            throw new InvalidOperationException("请输入视频提示词。");
        }
        if (string.IsNullOrWhiteSpace(request.FirstFrameImagePath))
        {
            throw new InvalidOperationException("视频生成必须选择首帧图片。");
        }
        if (!string.IsNullOrWhiteSpace(request.ReferenceVideoUrl))
        {
            if (!Uri.TryCreate(request.ReferenceVideoUrl, UriKind.Absolute, out Uri? referenceUri)
                || referenceUri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(referenceUri.UserInfo))
            {
                throw new InvalidOperationException("参考视频必须使用不含用户信息的公网 HTTPS 地址。");
            }
        }
        // Only the lower bound is checked: 0 or a negative value fails, while any positive value
        // passes through to the provider.
        if (request.DurationSeconds <= 0)
        {
            throw new InvalidOperationException("视频时长无效。");
        }
    }
}
