using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Diagnostics;
using PriviRo.AiRender.Core.Models;
using PriviRo.AiRender.Core.Serialization;
using PriviRo.AiRender.Core.Storage;
using PriviRo.AiRender.Core.Security;
using PriviRo.AiRender.UI.Controls;
using PriviRo.AiRender.Core.Generation;

#nullable enable

namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>
/// Window-level MVVM orchestration. Durable API, history and cleanup work remains in Core services.
/// </summary>
public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    public string CaptureDetails
    {
        get => _captureDetails;
        private set => SetProperty(ref _captureDetails, value);
    }

    public ObservableCollection<TaskCardViewModel> Tasks => cu;

    public TaskCardViewModel? SelectedTask
    {
        get => _selectedTask;
        set
        {
            // Re-selecting the same task returns here, so the result index is not reset.
            if (!SetProperty(ref _selectedTask, value)) return;
            _selectedResultIndex = 0;
            NotifyResultNavigationChanged();
            if (value is null) return;
            // Video tasks clear the depth aid, local edit and mask, which only apply to images.
            if (value.IsVideo)
            {
                _depthImagePath = null;
                DepthMapDescription = "视频工作区不使用图片深度辅助图。";
                IsVideoWorkspace = true;
                IsLocalEdit = false;
                HasMask = false;
            }
            else
            {
                PreviewVideoSource = null;
                IsVideoWorkspace = false;
            }
            ShowTaskResult(value);
        }
    }

    /// <summary>
    /// 初始化窗口数据。
    /// </summary>
    /// <returns>表示操作结果的异步任务。</returns>
    public Task InitializeAsync() => RefreshModelsAsync();

    /// <summary>
    /// 请求停止后台任务。
    /// </summary>
    public void StopBackgroundWork()
    {
        // The guard avoids cancelling twice. The same source also cancels the preference flush in
        // cleanup.
        if (!_recoveryCancellation.IsCancellationRequested)
            _recoveryCancellation.Cancel();
    }

    /// <summary>
    /// 恢复视频任务。
    /// </summary>
    /// <param name="record">生成任务记录。</param>
    /// <param name="cancellationToken">取消标记。</param>
    /// <returns>表示操作结果的异步任务。</returns>
    private async Task RecoverVideoTaskAsync(GenerationTaskRecord record, CancellationToken cancellationToken)
    {
        // Polling ends on cancellation, on any terminal outcome or on a recovery error; only a
        // still-running outcome loops again.
        while (!cancellationToken.IsCancellationRequested)
        {
            // The attempt counter is bumped on the UI thread because the recovery state is bound
            // to the view; the record must already carry recovery data.
            await Application.Current.Dispatcher.InvokeAsync(() => record.Recovery!.PollAttemptCount++);

            // The stored record is re-read on every pass so each poll uses the latest persisted
            // state; a missing record throws and ends recovery.
            GenerationTaskRecord current = await _historyStore.GetTaskAsync(record.Id, cancellationToken)
                ?? throw new InvalidOperationException("任务历史记录不存在。");
            TaskRecoveryResult result;
            // Cancellation is rethrown to the caller, while any other client error is stored as a
            // fetch failure and stops polling.
            try { result = await _client.RecoverTaskAsync(current, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                await _historyStore.MarkFetchingRecoveryFailedAsync(record.Id, exception.Message, cancellationToken);
                break;
            }
            // These outcomes stop polling and only mark the fetch as failed in storage; the task
            // itself is not marked failed in history.
            if (result.Outcome is TaskRecoveryOutcome.NotFound or TaskRecoveryOutcome.InvalidIdentity or TaskRecoveryOutcome.RetryableFailure)
            {
                await _historyStore.MarkFetchingRecoveryFailedAsync(record.Id, result.Message, cancellationToken);
                break;
            }
            // A provider-side failure is terminal and is recorded in history on the UI thread.
            if (result.Outcome == TaskRecoveryOutcome.Failed)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var outcome = _history.MarkCurrentFailure(record.Id, result.Message);
                    if (outcome != HistoryStateOutcome.Updated) ApplyHistoryOutcome(outcome, "后台恢复失败");
                    else StatusMessage = result.Message;
                });
                break;
            }
            if (result.Outcome == TaskRecoveryOutcome.Succeeded)
            {
                // The successful result is committed before the view refreshes, so the history
                // list reads the committed file.
                var outcome = await _history.CommitSuccessAsync(record.Id, result.LocalFilePath, cancellationToken);
                if (outcome == HistoryStateOutcome.Updated)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        RefreshHistory();
                        StatusMessage = "视频已恢复并保存。";
                    });
                }
                else ApplyHistoryOutcome(outcome, "视频任务已过期");
                return;
            }
            // Any other outcome waits PollDelay and retries; cancellation during the wait ends the
            // loop quietly instead of throwing.
            try { await Task.Delay(PollDelay, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// 加载基础图片。
    /// </summary>
    /// <param name="path">文件路径。</param>
    /// <exception cref="InvalidOperationException">基础图片状态或请求结果无效。</exception>
    public void LoadBaseImage(string path)
    {
        // Checks run cheapest first: existence, extension, size, then decoding.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new InvalidOperationException("选择的基础图片不存在。");
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("基础图片必须是 PNG、JPEG 或 WebP 格式。");
        // The limit is 20 × 1024 × 1024 = 20,971,520 bytes.
        if (new FileInfo(path).Length > 20 * 1024 * 1024) throw new InvalidOperationException("基础图片不能超过 20 MB。");
        var image = LoadImage(path);
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0) throw new InvalidOperationException("无法读取基础图片尺寸。");
        double ratio = (double)image.PixelWidth / image.PixelHeight;
        // Both bounds are inclusive. For example, 3000 × 1000 gives 3.0 and is accepted, while
        // 4000 × 1000 gives 4.0 and is rejected.
        if (ratio is < 1d / 3d or > 3d) throw new InvalidOperationException("基础图片宽高比必须在 1:3 到 3:1 之间。");
        // An uploaded image replaces any viewport capture, so the old depth map no longer matches
        // and is dropped.
        _baseImageFromViewport = false;
        _depthImagePath = null;
        DepthMapDescription = "上传基础图不包含 Rhino 深度信息。";
        _baseImagePath = Path.GetFullPath(path);
        _inputPixelSize = new PixelSize(image.PixelWidth, image.PixelHeight);
        PreviewVideoSource = null;
        PreviewImage = image;
        // The output ratio follows the loaded image so it is not cropped to a preset ratio.
        SelectedAspectRatio = "维持比例";
        BaseImageDescription = $"{Path.GetFileName(path)} · {image.PixelWidth} × {image.PixelHeight}";
        StatusMessage = "基础图片已载入；输出比例已切换为维持比例。";
        UpdateOutputCountCapability();
        NotifyFlowSummaryChanged();
        RefreshCommandStates();
    }

    /// <summary>
    /// 报告输入错误。
    /// </summary>
    /// <param name="message">消息。</param>
    public void ReportInputError(string message)
    {
        StatusMessage = message;
        StatusForeground = ErrorStatusBrush;
    }

    /// <summary>
    /// 报告调整。
    /// </summary>
    /// <param name="message">消息。</param>
    public void ReportAdjustment(string message) => StatusMessage = message;

    /// <summary>
    /// 进入图像工作区。
    /// </summary>
    public void EnterImageWorkspace()
    {
        PreviewVideoSource = null;
        PreviewImage = null;
        IsVideoWorkspace = false;
        // A selected image task takes precedence over the base image and skips the description
        // updates below.
        if (SelectedTask is { IsVideo: false })
        {
            ShowTaskResult(SelectedTask);
            return;
        }

        // Descriptions are only reset when no input is set, so loaded inputs keep their text.
        if (string.IsNullOrWhiteSpace(_baseImagePath))
            BaseImageDescription = "不添加时将执行文生图。";
        if (string.IsNullOrWhiteSpace(_depthImagePath))
            DepthMapDescription = CaptureDepthMap ? "请重新获取 Rhino 视窗截图以生成深度图。" : "建筑视窗生成建议开启。";
        UpdateOutputCountCapability();
        NotifyFlowSummaryChanged();
        StatusMessage = "已切换到图片生成。";
    }

    /// <summary>
    /// 使用提取帧。
    /// </summary>
    /// <param name="path">文件路径。</param>
    public void UseExtractedVideoFrame(string path)
    {
        var validated = ValidateInputImage(path, "视频帧", true);
        _baseImagePath = validated.Item1;
        _inputPixelSize = new PixelSize(validated.Item2.PixelWidth, validated.Item2.PixelHeight);
        _baseImageFromViewport = false;
        _depthImagePath = null;
        PreviewVideoSource = null;
        PreviewImage = validated.Item2;
        // The frame stays in the video workspace as the new first frame, and no depth map applies
        // to it.
        IsVideoWorkspace = true;
        BaseImageDescription = $"提取的视频帧 · {validated.Item2.PixelWidth} × {validated.Item2.PixelHeight}";
        StatusMessage = "已提取当前帧并设为新的视频首帧；也可切换到图片生成继续使用。";
        RefreshCommandStates();
    }

    /// <summary>
    /// 进入快速渲染。
    /// </summary>
    public void EnterQuickRender()
    {
        IsLocalEdit = false;
        HasMask = false;
        StatusMessage = "已切换到快速渲染。";
    }

    /// <summary>
    /// 设置遮罩状态。
    /// </summary>
    /// <param name="hasMask">布尔配置或状态值。</param>
    public void SetMaskState(bool hasMask)
    {
        HasMask = hasMask;
        // The status text only changes while local edit is active.
        if (IsLocalEdit) StatusMessage = hasMask ? LocalEditCapabilityMessage : "请使用矩形、套索或画笔创建修改选区。";
    }

    /// <summary>
    /// 持久化工作区偏好。
    /// </summary>
    /// <returns>表示操作结果的异步任务。</returns>
    public Task PersistWorkspacePreferencesAsync()
    {
        // Nothing is written while initialising, so values being restored are not saved back over
        // themselves.
        if (_isInitializing) return Task.CompletedTask;
        _pendingPreferences.Resolution = Resolution;
        _pendingPreferences.AspectRatio = SelectedAspectRatio;
        _pendingPreferences.OutputCount = OutputCount;
        _pendingPreferences.GenerationMode = SelectedMode;
        // A selected model is required here.
        _pendingPreferences.LastModelId = SelectedModel!.Model.Id;
        _pendingPreferences.LocalEditQuality = SelectedLocalEditQuality;
        _pendingPreferences.CaptureMaximumSide = SelectedCaptureResolution;
        _pendingPreferences.ShowSettingsHints = !IsHintHidden(SettingsHintKey);
        _pendingPreferences.ShowMaskHints = !IsHintHidden(MaskHintKey);
        _pendingPreferences.ShowSortHints = !IsHintHidden(SortHintKey);
        _pendingPreferences.ShowHistoryHints = !IsHintHidden(HistoryHintKey);
        _pendingPreferences.ShowVideoHints = !IsHintHidden(VideoHintKey);
        // The same pending object is filled and submitted on every call.
        return _preferencesCoordinator.SubmitAsync(_pendingPreferences);
    }

    /// <summary>
    /// 刷新模型。
    /// </summary>
    /// <returns>表示操作结果的异步任务。</returns>
    public async Task RefreshModelsAsync()
    {
        LoadingModelsMessage = "正在读取 OpenAI、Comfly 与 RunningHub 的徽标、能力与费用…";
        ModelsLoaded = false;
        try
        {
            // No fallback is allowed. A logo failure only reports an error and leaves an empty
            // logo list, and model loading continues.
            OperationResult<LogoAggregationResult> logos = await _client.GetVendorLogosAsync(allowFallback: false, CancellationToken.None);
            if (!logos.IsGuaranteedSuccess)
            {
                StatusMessage = logos.ErrorMessage ?? "渠道 logo 接口调用失败。";
                ApplyErrorCode(logos.ErrorCode);
            }
            IReadOnlyList<VendorLogoReference> logoReferences = logos.IsGuaranteedSuccess
                ? logos.GuaranteedData!.References
                : Array.Empty<VendorLogoReference>();
            await Dispatcher.InvokeAsync(() => _logoReferences = logoReferences);

            OperationResult<IReadOnlyList<ModelDescriptor>> models = await _client.GetModelsAsync(CancellationToken.None);
            if (!models.IsGuaranteedSuccess)
            {
                LoadingModelsMessage = "接口未返回可用模型，已显示内置快速完成器。";
                StatusMessage = models.ErrorMessage!;
                ApplyErrorCode(models.ErrorCode);
            }
            // Preset validation, thumbnails and saving run off the Dispatcher.
            await ValidateScenePresetsAsync(_history, CancellationToken.None);
            // Render or persist outside the Dispatcher so one WPF operation cannot stall another.
            foreach (var scenePreset in _scenePresets)
                scenePreset.EnsureThumbnail();
            await _scenePresetStore.SaveAsync(_scenePresets, CancellationToken.None);
            // Model data is prepared off the UI thread; when loading fails, all three values are
            // null.
            var (descriptorsToUse, groupFavoritesToUse, portraitToUse) = models.IsGuaranteedSuccess
                ? (models.GuaranteedData!, GroupApiModelsByFamily(models.GuaranteedData!), CreatePortraitSelection(models.GuaranteedData!.Count))
                : (null, null, null);
            await Dispatcher.InvokeAsync(() =>
            {
                // On failure, the existing favourites and runtime preferences are left unchanged.
                if (descriptorsToUse is not null)
                {
                    EndpointGroupFavorites.Clear();
                    foreach (var group in groupFavoritesToUse!) EndpointGroupFavorites[group.Key] = group.Value;
                    RefreshModelsForSelectedMode(preservePortraitSelection: false, initialPortraitSelection: portraitToUse);
                    IReadOnlyDictionary<string, ModelRuntimePreferences>? storedPreferences = _preferencesCoordinator.LatestSaved?.ModelRuntime;
                    LoadModelRuntimePreferences(storedPreferences);
                    ModelsLoaded = true;
                    LoadingModelsMessage = $"已从当前 API 获取 {descriptorsToUse.Count} 个 GPT Image 模型。";
                }
                // Required models are always appended if absent, so the list is never empty even
                // when the API fails.
                foreach (ModelDescriptor requiredModel in _requiredModels)
                {
                    if (!_allModels.Contains(requiredModel))
                        _allModels.Add(requiredModel);
                }
                // The portrait selection is kept only when loading succeeded.
                RefreshModelsForSelectedMode(preservePortraitSelection: models.IsGuaranteedSuccess);
                RefreshModelWorkspace();
                if (models.IsGuaranteedSuccess) StatusMessage = $"模型列表已刷新，共 {descriptorsToUse!.Count} 个。";
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // A cancellation does not overwrite the message once the models have loaded.
                if (!ModelsLoaded) LoadingModelsMessage = "模型列表读取已取消。";
            });
        }
        // Startup diagnostics must never make the shell throw after the interface is open.
        catch (Exception exception)
        {
            LoadingModelsMessage = "模型列表读取异常，已显示内置快速完成器。";
            StatusMessage = AppDiagnosticRecorder.RecordUnexpected(exception.Message, "模型列表已刷新；异常记录写入失败，界面保持可用。");
            ApplyErrorCode("unexpected_exception");
        }
    }

    /// <summary>
    /// 清理过期捕获缓存。
    /// </summary>
    /// <returns>表示操作结果的异步任务。</returns>
    private async Task CleanupExpiredCaptureCacheAsync()
    {
        // The gate allows only one cleanup run at a time and is always released in finally.
        await _cleanupGate.WaitAsync();
        try
        {
            // The loop iterates a snapshot because cards are removed from the collection during
            // it.
            foreach (TaskCardViewModel card in Tasks.ToArray())
            {
                // Only failed cards expire. Without a completion time, the creation time of the
                // result file is used instead.
                if (!card.IsFailed) continue;
                DateTimeOffset completedAt = card.CompletedReadableAt is null
                    ? File.GetCreationTimeUtc(_historyStore.ResultPath(card.LocalFilePath)) : card.CompletedReadableAt.Value;
                // Cards exactly 24 hours old are kept; removal starts after that.
                if (DateTimeOffset.UtcNow - completedAt <= TimeSpan.FromHours(24)) continue;
                await _historyStore.RemoveAsync(card.Id, removeFiles: true);
                // The card is flagged obsolete before removal so any holder of the instance can
                // see it is gone.
                card.IsObsolete = true;
                Tasks.Remove(card);
            }
            // The capture cache uses the same 24-hour window, and files are deleted for each
            // pruned entry.
            var removedCaptures = _cache.PruneExpired(DateTimeOffset.UtcNow, TimeSpan.FromHours(24));
            foreach (var removed in removedCaptures)
                PersistentCaptureCacheStore.DeleteCaptureFiles(removed);
            // The flush is cancelled by StopBackgroundWork, and that cancellation is swallowed
            // below.
            await _preferencesCoordinator.FlushPendingAsync(_recoveryCancellation.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            StatusMessage = $"自动整理未完成：{exception.Message}";
            try
            {
                // No diagnostics are recorded while stopping.
                if (!_recoveryCancellation.IsCancellationRequested)
                    AppDiagnosticRecorder.RecordUnexpected(exception, "自动整理异常");
            }
            // Best-effort diagnostics must not raise an unobserved cleanup task exception.
            catch (Exception diagnosticException)
            {
                StatusMessage += $"；诊断记录写入失败：{diagnosticException.Message}";
            }
        }
        finally { _cleanupGate.Release(); }
    }
}
