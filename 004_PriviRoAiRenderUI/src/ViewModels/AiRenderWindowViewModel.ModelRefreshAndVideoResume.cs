/*
 * Refreshes the Seedream image and Seedance video model lists from their catalogs and resumes
 * interrupted remote video tasks, reporting the outcome through bound status and brush properties.
 * The refresh loads and upgrades the saved settings, then queries each catalog in turn. Non-empty
 * results are written to the settings cache, applied to the available-model lists and saved. A
 * re-entry flag blocks overlapping refreshes. Each await resumes on the captured context, so
 * status properties are updated there.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriviRo.AiRender.UI.Commands;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    private async Task RefreshModelsAsync()
    {
        // A call made while a refresh is running returns at once without touching status.
        if (_isRefreshingModels) return;
        _isRefreshingModels = true;
        // Raised after setting the flag so the command re-evaluates whether it can execute.
        RefreshModelsCommand.RaiseCanExecuteChanged();
        ModelConnectionStatus = "正在刷新账号可用模型…";
        ModelConnectionForeground = NormalStatusBrush;
        StatusMessage = "正在刷新 Seedream 与 Seedance 模型列表…";
        StatusForeground = NormalStatusBrush;
        try
        {
            var success = false;
            // Starts true when no video catalog exists, so a missing catalog does not count as a
            // partial refresh.
            var videoSuccess = _videoModelCatalog is null;
            // Any exception from loading, listing or saving ends in the catch block below, which
            // reports a fallback to the local cache.
            var settings = AiRenderSettingsMigration.Upgrade(
                await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true));
            var result = await _modelCatalog.ListAsync(CancellationToken.None).ConfigureAwait(true);
            success = result.IsSuccess;
            ModelConnectionStatus = result.Message;
            ModelConnectionForeground = result.IsAuthenticationFailure
                ? ErrorStatusBrush
                : result.IsSuccess ? SuccessStatusBrush : NormalStatusBrush;
            if (result.IsSuccess)
            {
                var modelIds = result.Models.Select(model => model.ModelId).ToArray();
                // A successful but empty result leaves the cached ids and the current list
                // unchanged.
                if (modelIds.Length > 0)
                {
                    settings.VolcengineArk.CachedImageModelIds = modelIds.ToList();
                    settings.VolcengineArk.LastModelCatalogRefreshUtc = DateTimeOffset.UtcNow;
                    // Receives the configured model id along with the fresh ids.
                    ApplyModelIds(modelIds, settings.VolcengineArk.ModelId);
                    await _settingsStore.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
                }
            }

            if (_videoModelCatalog is not null)
            {
                var videoResult = await _videoModelCatalog.ListAsync(CancellationToken.None).ConfigureAwait(true);
                videoSuccess = videoResult.IsSuccess;
                VideoModelConnectionStatus = videoResult.Message;
                if (videoResult.IsSuccess)
                {
                    var modelIds = videoResult.Models.Select(model => model.ModelId).ToArray();
                    if (modelIds.Length > 0)
                    {
                        settings.VolcengineArk.CachedVideoModelIds = modelIds.ToList();
                        ApplyVideoModelIds(modelIds);
                        // Saves the same settings object again, so this write also carries any
                        // image-model changes made above.
                        await _settingsStore.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
                    }
                }
            }

            // Example: images succeed but videos fail, giving the partial message with the current
            // counts of both lists.
            StatusMessage = success && videoSuccess
                ? $"模型列表刷新完成：{AvailableModels.Count} 个 Seedream，{AvailableVideoModels.Count} 个 Seedance。"
                : $"模型列表仅部分刷新，继续使用可用缓存：{AvailableModels.Count} 个 Seedream，{AvailableVideoModels.Count} 个 Seedance。";
            StatusForeground = success && videoSuccess ? SuccessStatusBrush : NormalStatusBrush;
        }
        catch (Exception)
        {
            ModelConnectionStatus = "模型列表刷新失败，正在使用本地缓存。";
            ModelConnectionForeground = ErrorStatusBrush;
            StatusMessage = "模型列表刷新失败，已继续使用本地缓存。";
            StatusForeground = ErrorStatusBrush;
        }
        finally
        {
            // Cleared in finally so a failed refresh does not leave the command blocked.
            _isRefreshingModels = false;
            RefreshModelsCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task ResumeVideoTaskAsync(
        GenerationTaskRecord record,
        CancellationToken cancellationToken)
    {
        if (_videoTaskCoordinator is null) return;
        // Progress reports are keyed by this task id.
        IProgress<TaskProgress> progress = new Progress<TaskProgress>(value => SetProgress(record.TaskId, value));
        try
        {
            var completed = await _videoTaskCoordinator
                .ResumeVideoAsync(record, progress, cancellationToken)
                .ConfigureAwait(true);
            // The card may be absent, and then only the status message is updated.
            var card = Tasks.FirstOrDefault(task => task.TaskId == completed.TaskId);
            card?.ApplyRecord(completed);
            if (completed.State == GenerationTaskState.Completed)
            {
                // Only the first 8 characters of the task id are shown.
                StatusMessage = $"视频任务 {completed.TaskId.Substring(0, 8)} 已恢复完成。";
                StatusForeground = SuccessStatusBrush;
                // The result view is refreshed only when the resumed card is the one currently
                // selected.
                if (ReferenceEquals(SelectedTask, card) && card is not null) ShowTaskResult(card);
            }
            else if (completed.State == GenerationTaskState.Failed)
            {
                // States other than Completed or Failed leave the status message unchanged.
                StatusMessage = completed.FailureMessage ?? "远程视频任务恢复失败。";
                StatusForeground = ErrorStatusBrush;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"远程视频任务恢复失败：{ex.Message}";
            StatusForeground = ErrorStatusBrush;
        }
    }
}
