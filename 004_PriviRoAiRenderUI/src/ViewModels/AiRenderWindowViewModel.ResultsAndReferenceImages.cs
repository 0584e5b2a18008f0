/*
 * Handles what happens around generation: saving the shown result, removing task cards, editing
 * the reference image list, previewing the selected task's result, and deciding when commands are
 * enabled. Reference image edits are refused while _isGenerating is set. Each edit refreshes the
 * flow summary, the clear command and the output count capability, because these depend on the
 * list. RefreshCommandStates makes every listed command re-query its enablement after state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.UI.Commands;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Both paths are compared after GetFullPath and ignoring case, so "C:\out\a.png" and
    /// "c:\OUT\..\out\A.PNG" count as the same file and throw instead of copying a file onto
    /// itself. Any other existing destination is overwritten.
    /// </summary>
    public void SaveCurrentResultAs(string destinationPath)
    {
        var sourcePath = CurrentResultPath;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new InvalidOperationException("当前没有可另存的生成结果。");
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new InvalidOperationException("请选择另存位置。");
        }

        var normalizedDestination = Path.GetFullPath(destinationPath);
        if (string.Equals(Path.GetFullPath(sourcePath), normalizedDestination, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("另存位置不能与任务结果文件相同。");
        }

        File.Copy(sourcePath, normalizedDestination, overwrite: true);
        StatusMessage = $"结果已另存为 {Path.GetFileName(normalizedDestination)}。";
    }

    public async Task RemoveTaskCardAsync(TaskCardViewModel task)
    {
        if (task is null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        // The selection is cleared first so SelectedTask never points at a card that is no longer
        // in Tasks.
        if (SelectedTask == task)
        {
            SelectedTask = null;
        }

        task.RequestStopOperations();
        Tasks.Remove(task);

        // Deletion is attempted only for cards with a TaskId, and CancellationToken.None keeps it
        // from being cut short by a cancellation token.
        if (task.TaskId is string taskId)
        {
            try
            {
                await _taskCoordinator.DeleteTaskAsync(taskId, task.CreatedAtUtc, System.Threading.CancellationToken.None);
            }
            catch
            {
                // The projection card is already removed. Persistence can be inconsistent without blocking the UI.
            }
        }
    }

    public void AddReferenceImages(IEnumerable<string> paths)
    {
        if (_isGenerating)
        {
            throw new InvalidOperationException("生成期间不能修改参考图。");
        }

        try
        {
            // A null sequence counts as empty. The limit is checked before each path: with 8
            // images and three new paths, the first is added (count becomes 9) and the second
            // throws, leaving the first in place. At 9 images even a duplicate path throws.
            foreach (var path in paths ?? Array.Empty<string>())
            {
                if (ReferenceImages.Count >= 9)
                {
                    throw new InvalidOperationException("当前最多支持 9 张参考图。");
                }

                // Item1 is the resolved full path and is the duplicate key; a path already in the
                // list, compared ignoring case, is skipped without error.
                var loaded = ValidateInputImage(path, "参考图", false);
                var fullPath = loaded.Item1;
                if (!ReferenceImages.Any(item => string.Equals(item.Path, fullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    ReferenceImages.Add(new ReferenceImageItem(fullPath, loaded.Item2));
                }
            }

            // Reports the total number of reference images, not how many this call added.
            StatusMessage = $"已添加 {ReferenceImages.Count} 张参考图。";
        }
        finally
        {
            // Images added before a failure stay, so the summary and commands follow them too.
            NotifyFlowSummaryChanged();
            ClearReferenceImagesCommand.RaiseCanExecuteChanged();
            UpdateOutputCountCapability();
        }
    }

    public void RemoveReferenceImage(string path)
    {
        // Unlike AddReferenceImages, removal during generation is silently ignored rather than
        // thrown.
        if (_isGenerating)
        {
            return;
        }

        var item = ReferenceImages.FirstOrDefault(image =>
            string.Equals(image.Path, path, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        ReferenceImages.Remove(item);
        StatusMessage = ReferenceImages.Count == 0 ? "参考图已清除。" : $"剩余 {ReferenceImages.Count} 张参考图。";
        NotifyFlowSummaryChanged();
        ClearReferenceImagesCommand.RaiseCanExecuteChanged();
        UpdateOutputCountCapability();
    }

    private void ShowTaskResult(TaskCardViewModel task)
    {
        // The path comes from GetCurrentResultPath, not from the task argument; the task supplies
        // only the text for the status message. An empty path clears both previews. A missing file
        // instead leaves the previous preview shown and marks the status as an error.
        var path = GetCurrentResultPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            PreviewVideoSource = null;
            PreviewImage = null;
            StatusMessage = "任务 " + task.ShortId + "：" + task.StateText + "。";
            return;
        }
        if (!File.Exists(path))
        {
            StatusMessage = "任务 " + task.ShortId + " 的结果文件不存在。";
            StatusForeground = ErrorStatusBrush;
            return;
        }

        try
        {
            if (task.IsVideo)
            {
                // For video results the still preview is the input image if it exists on disk,
                // otherwise the card thumbnail. The video itself plays from an absolute file Uri.
                PreviewImage = !string.IsNullOrWhiteSpace(task.InputPath) && File.Exists(task.InputPath)
                    ? LoadImage(task.InputPath)
                    : task.Thumbnail;
                PreviewVideoSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                StatusMessage = "已载入任务 " + task.ShortId + " 的视频结果。";
                return;
            }

            PreviewVideoSource = null;
            PreviewImage = LoadImage(path);
            StatusMessage = "正在查看任务 " + task.ShortId + " 的结果。";
        }
        catch (Exception exception)
        {
            // If loading an image fails, the video source has already been cleared, and only the
            // message reports the failure.
            StatusMessage = "无法预览任务 " + task.ShortId + "：" + exception.Message;
        }
    }

    private bool CanGenerate()
    {
        // Local edit additionally needs both a base image and a mask.
        return !_isGenerating
            && SelectedModel is not null
            && !string.IsNullOrWhiteSpace(Prompt)
            && (!IsLocalEdit || (!string.IsNullOrWhiteSpace(_baseImagePath) && HasMask));
    }

    private bool CanGenerateVideo()
    {
        // Video always needs a base image, and a reference video counts only if its URL passes
        // TryGetSafeReferenceVideoUri.
        return !_isGenerating
            && _videoTaskCoordinator is not null
            && SelectedVideoModel is not null
            && !string.IsNullOrWhiteSpace(VideoPrompt)
            && !string.IsNullOrWhiteSpace(_baseImagePath)
            && (!HasReferenceVideo || TryGetSafeReferenceVideoUri(ReferenceVideoUrl, out _));
    }

    private void CancelGeneration()
    {
        // Does nothing when _generationCancellation is null.
        _generationCancellation?.Cancel();
    }

    private void RefreshCommandStates()
    {
        CaptureViewportCommand.RaiseCanExecuteChanged();
        CaptureVideoFirstFrameCommand.RaiseCanExecuteChanged();
        GenerateImageCommand.RaiseCanExecuteChanged();
        GenerateVideoCommand.RaiseCanExecuteChanged();
        CancelGenerationCommand.RaiseCanExecuteChanged();
        ClearBaseImageCommand.RaiseCanExecuteChanged();
        ClearReferenceImagesCommand.RaiseCanExecuteChanged();
        PreviousResultCommand.RaiseCanExecuteChanged();
        NextResultCommand.RaiseCanExecuteChanged();
    }

    private bool CanShowPreviousResult()
    {
        // Navigation needs at least two results. With 3 results and index 2, Previous is enabled
        // and Next is not.
        return SelectedTask is { Results.Count: > 1 } && _selectedResultIndex > 0;
    }

    private bool CanShowNextResult()
    {
        return SelectedTask is { Results.Count: > 1 } && _selectedResultIndex < SelectedTask.Results.Count - 1;
    }
}
