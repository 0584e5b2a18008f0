/*
 * Restores the image and video workspace from stored settings and saved task records, writes the
 * current workspace choices back to settings, and starts Seedance video generation.
 * InitializeWorkspaceAsync runs once: it fills model lists, workspace fields and template memory
 * from upgraded settings, rebuilds task cards, then restarts resumable video tasks in the
 * background. RunVideoAsync validates inputs, builds a request from the current fields, streams
 * progress into task cards, then saves preferences on the same settings object it loaded. Both
 * save paths use ApplyWorkspacePreferences, so they write the same fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.UI.Commands;

namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>
/// 主工作区视图模型；
/// 已接入火山方舟视频生成。
/// </summary>
public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    public async Task InitializeWorkspaceAsync()
    {
        // The flag is set before the first await, so a second call made while the first is still
        // loading returns at once, and a failed load is not retried.
        if (_isInitialized)
        {
            return;
        }
        _isInitialized = true;
        // Cache clearing is not awaited and runs alongside the restore.
        _ = ClearCacheAsync();

        try
        {
            // ConfigureAwait(true) keeps the rest of this method on the UI context, which the
            // bound property setters and the Tasks collection below rely on.
            AiRenderSettings settings = AiRenderSettingsMigration.Upgrade(
                await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true));
            ApplyModelIds(
                settings.VolcengineArk.CachedImageModelIds,
                settings.VolcengineArk.ModelId);
            ApplyVideoModelIds(
                settings.VolcengineArk.CachedVideoModelIds);
            ModelConnectionStatus = AvailableModels.Count > 0
                ? $"{AvailableModels.Count} 个 Seedream 模型"
                : "尚无本地模型缓存，请点击刷新模型";
            ModelConnectionForeground = NormalStatusBrush;
            // The stored image model is applied only if it is still in the cached list; otherwise
            // SelectedModel keeps whatever ApplyModelIds left in it.
            ImageModelOption? storedImageModel = AvailableModels.FirstOrDefault(
                model => string.Equals(model.ModelId, settings.ImageWorkspace.LastSelectedModelId, StringComparison.Ordinal));
            if (storedImageModel is not null)
            {
                SelectedModel = storedImageModel;
            }

            SelectedResolution = settings.ImageWorkspace.Resolution;
            SelectedAspectRatio = settings.ImageWorkspace.AspectRatio;
            OutputCount = settings.ImageWorkspace.OutputCount;
            Prompt = settings.ImageWorkspace.Prompt;
            CaptureDepthMap = settings.ImageWorkspace.CaptureDepthMap;
            SelectedVideoResolution = settings.VideoWorkspace.Resolution;
            SelectedVideoAspectRatio = settings.VideoWorkspace.AspectRatio;
            SelectedVideoDurationSeconds = settings.VideoWorkspace.DurationSeconds;
            VideoPrompt = settings.VideoWorkspace.Prompt;
            GenerateVideoAudio = settings.VideoWorkspace.GenerateAudio;
            _rememberedImageTemplateId = settings.ImageWorkspace.LastPromptTemplateId;
            _rememberedVideoTemplateId = settings.VideoWorkspace.LastPromptTemplateId;
            // Template variable memory is replaced rather than merged, so keys absent from
            // settings do not survive a restore.
            _promptTemplateVariableMemory.Clear();
            foreach (KeyValuePair<string, string> variable in settings.PromptTemplateVariables)
            {
                _promptTemplateVariableMemory[variable.Key] = variable.Value;
            }
            // Runs after both remembered template ids and the variable memory are set, because it
            // reads them.
            RestorePromptTemplateForCurrentWorkspace();
            // If the remembered video model is no longer cached, the first cached model is used;
            // with an empty cache the selection becomes null and capabilities are applied for no
            // model.
            SelectedVideoModel = AvailableVideoModels.FirstOrDefault(
                model => string.Equals(model.ModelId, settings.VideoWorkspace.LastSelectedModelId, StringComparison.Ordinal))
                ?? AvailableVideoModels.FirstOrDefault();
            ApplyVideoCapabilities(SelectedVideoModel?.ModelId, null);
            VideoModelConnectionStatus = AvailableVideoModels.Count > 0
                ? $"{AvailableVideoModels.Count} 个 Seedance 模型"
                : "尚无 Seedance 模型缓存，请点击刷新模型";

            // Asks the coordinator for 100 recent records; cards are added in the order the
            // records come back, and the first one becomes the selection.
            IReadOnlyList<GenerationTaskRecord> records = await _taskCoordinator
                .LoadRecentTasksAsync(100, CancellationToken.None)
                .ConfigureAwait(true);
            foreach (GenerationTaskRecord record in records)
            {
                TaskCardViewModel card = new(record.TaskId);
                card.ApplyRecord(record);
                Tasks.Add(card);
            }

            if (Tasks.Count > 0)
            {
                SelectedTask = Tasks[0];
                StatusMessage = $"已恢复 {Tasks.Count} 个本地任务。";
            }

            if (_videoTaskCoordinator != null)
            {
                // Each resumable record is restarted without awaiting, all sharing the recovery
                // token, so one cancellation can stop every resumed task.
                foreach (GenerationTaskRecord record in records
                    .Where(VideoGenerationTaskCoordinator.CanResume))
                {
                    _ = ResumeVideoTaskAsync(record, _recoveryCancellation.Token);
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure in settings, model or task restore ends the whole restore here; the
            // initialized flag stays set.
            StatusMessage = $"恢复任务列表失败：{exception.Message}";
        }
    }

    public async Task PersistWorkspacePreferencesAsync()
    {
        try
        {
            // Settings are reloaded instead of cached so that values written elsewhere since
            // startup are kept; only the workspace fields are overwritten before saving.
            AiRenderSettings settings = AiRenderSettingsMigration.Upgrade(
                await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(false));
            ApplyWorkspacePreferences(settings);
            await _settingsStore.SaveAsync(settings, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            StatusMessage = $"工作区参数保存失败：{exception.Message}";
            StatusForeground = ErrorStatusBrush;
        }
    }

    public async Task RunVideoAsync()
    {
        try
        {
            // Checked before the busy flag is set, so a rejected request leaves commands enabled.
            if (_videoTaskCoordinator is null
                || SelectedVideoModel is null
                || string.IsNullOrWhiteSpace(_baseImagePath))
            {
                StatusMessage = "请选择 Seedance 模型并添加首帧图片。";
                StatusForeground = ErrorStatusBrush;
                return;
            }
            // The reference URL is only checked when the reference-video option is on; when off,
            // the request carries an empty URL.
            if (HasReferenceVideo
                && !TryGetSafeReferenceVideoUri(ReferenceVideoUrl, out _))
            {
                StatusMessage = "参考视频地址无效；请输入无需登录即可访问的公网 HTTPS 视频直链。";
                StatusForeground = ErrorStatusBrush;
                return;
            }

            // The busy flag and command refresh come before the cancellation source is created, so
            // the run cannot be started twice while it is being set up.
            _isGenerating = true;
            RefreshCommandStates();
            _generationCancellation = new CancellationTokenSource();
            try
            {
                AiRenderSettings settings = AiRenderSettingsMigration.Upgrade(
                    await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true));
                VideoGenerationRequest request = new()
                {
                    ProviderId = settings.VolcengineArk.ProviderId,
                    ModelId = SelectedVideoModel.ModelId,
                    Prompt = VideoPrompt.Trim(),
                    FirstFrameImagePath = _baseImagePath,
                    ReferenceVideoUrl = HasReferenceVideo
                        ? ReferenceVideoUrl.Trim()
                        : string.Empty,
                    GenerateAudio = GenerateVideoAudio,
                    AspectRatio = SelectedVideoAspectRatio,
                    Resolution = SelectedVideoResolution,
                    DurationSeconds = SelectedVideoDurationSeconds,
                };
                // Progress is created on the UI thread, so its callback is posted back there and
                // may touch Tasks and SelectedTask directly.
                Progress<TaskProgress> taskProgress = new(progress =>
                {
                    TaskCardViewModel? card = Tasks.FirstOrDefault(
                        item => string.Equals(item.TaskId, progress.TaskId, StringComparison.Ordinal));
                    // A progress report for an unknown task id creates its card on demand, which
                    // is how the new task first appears in the list.
                    card ??= AddTaskCard(progress.TaskId, isVideo: true);
                    card?.ApplyProgress(progress);
                    if (SelectedTask is not null
                        && string.Equals(SelectedTask.TaskId, progress.TaskId, StringComparison.Ordinal))
                    {
                        SelectedTask.ApplyProgress(progress);
                    }
                    StatusMessage = progress.Message;
                });
                GenerationTaskRecord completed = await _videoTaskCoordinator.RunVideoAsync(
                        request,
                        taskProgress,
                        _generationCancellation.Token)
                    .ConfigureAwait(true);
                // The final record is matched to its card by ordinal task id; if no card exists
                // the record is not shown, though settings are still saved.
                TaskCardViewModel? createdCard = Tasks.FirstOrDefault(
                    candidate => string.Equals(
                        candidate.TaskId,
                        completed.TaskId,
                        StringComparison.Ordinal));
                createdCard?.ApplyRecord(completed);
                if (completed.State == GenerationTaskState.Completed) ShowCompletedTask(createdCard);
                // Preferences are saved after the run ends, whatever its final state, and not when
                // the request throws.
                ApplyWorkspacePreferences(settings);
                await _settingsStore.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
                // On success the status shows only the first eight characters of the task id;
                // otherwise the coordinator's failure message is used, with a fallback text.
                StatusMessage = completed.State == GenerationTaskState.Completed
                    ? $"Seedance 视频生成完成，任务 {completed.TaskId.Substring(0, 8)}，已载入预览。"
                    : completed.FailureMessage ?? "Seedance 视频任务未完成。";
                // Only the Failed state switches to the error colour; other unfinished states keep
                // the current colour.
                if (completed.State == GenerationTaskState.Failed)
                {
                    StatusForeground = ErrorStatusBrush;
                }
            }
            catch (Exception exception)
            {
                StatusMessage = $"无法启动视频生成：{exception.Message}";
                StatusForeground = ErrorStatusBrush;
            }
            finally
            {
                // Always runs, so the cancellation source is released and commands re-enabled even
                // when the coordinator throws.
                _generationCancellation.Dispose();
                _generationCancellation = null;
                _isGenerating = false;
                RefreshCommandStates();
            }
        }
        catch (Exception exception)
        {
            // Catches failures outside the inner block, such as the input checks or the cleanup
            // itself.
            StatusMessage = $"发起视频任务失败：{exception.Message}";
            StatusForeground = ErrorStatusBrush;
        }
    }
}
