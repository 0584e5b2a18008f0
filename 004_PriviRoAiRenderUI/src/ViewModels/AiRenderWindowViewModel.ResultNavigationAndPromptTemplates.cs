/*
 * Holds the window's private helpers for stepping through a selected task's results, clearing
 * input images, applying prompt templates and checking input image files. Paging moves a shared
 * result index and re-raises the navigation properties. Templates are filtered by whether the
 * workspace is video or image, and each workspace remembers its own template id. Variable values
 * are remembered by key across templates. The text of a variable's value is swapped directly
 * inside the current prompt, so later edits can find it again.
 */
using System;
using System.IO;
using System.Linq;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    private void ShowPreviousResult()
    {
        // The index is not bounded here; GetCurrentResultPath clamps it when the path is read.
        _selectedResultIndex--;
        ShowSelectedResult();
    }

    private void ShowNextResult()
    {
        _selectedResultIndex++;
        ShowSelectedResult();
    }

    private void ShowSelectedResult()
    {
        // With no selected task there is nothing to show, so the navigation properties are not
        // raised either.
        if (SelectedTask == null) return;

        NotifyResultNavigationChanged();
        ShowTaskResult(SelectedTask);
    }

    private void NotifyResultNavigationChanged()
    {
        OnPropertyChanged(nameof(HasMultipleResults));
        OnPropertyChanged(nameof(ResultNavigationText));
        OnPropertyChanged(nameof(CurrentResultPath));
        OnPropertyChanged(nameof(HasSelectedResult));
        OnPropertyChanged(nameof(CanSendCurrentResultToVideo));
        PreviousResultCommand.RaiseCanExecuteChanged();
        NextResultCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A task with results picks one by the clamped index. For example, index 5 with 3 results
    /// reads entry 2, and index -1 reads entry 0. A task with no results falls back to its single
    /// ResultPath.
    /// </summary>
    private string? GetCurrentResultPath()
    {
        var task = SelectedTask;
        if (task == null) return null;
        return task.Results.Count > 0
            ? task.Results[Math.Max(0, Math.Min(_selectedResultIndex, task.Results.Count - 1))].MediaPath
            : task.ResultPath;
    }

    private void ClearBaseImage()
    {
        _baseImagePath = null;
        _depthImagePath = null;
        DepthMapDescription = "建筑视窗生成建议开启。";
        _inputPixelSize = null;
        _baseImageFromViewport = false;
        PreviewImage = null;
        PreviewVideoSource = null;
        BaseImageDescription = IsVideoWorkspace ? "尚未添加；视频生成必须提供首帧。" : "不添加时将执行文生图。";

        // Once the base image is gone, the keep-ratio choice is swapped for a fixed 16:9.
        if (SelectedAspectRatio == "维持比例")
            SelectedAspectRatio = "16:9";
        StatusMessage = IsVideoWorkspace ? "首帧已清除；请重新获取或上传首帧图片。" : "基础图片已清除，当前将执行文生图。";
        // Output count, flow summary and command states are refreshed after the fields are reset,
        // so they see the cleared state.
        UpdateOutputCountCapability();
        NotifyFlowSummaryChanged();
        RefreshCommandStates();
    }

    private void ClearReferenceImages()
    {
        ReferenceImages.Clear();
        StatusMessage = "参考图已清除。";
        UpdateOutputCountCapability();
        NotifyFlowSummaryChanged();
        ClearReferenceImagesCommand.RaiseCanExecuteChanged();
    }

    private void ApplyPromptTemplate(PromptTemplateOptionViewModel template, bool captureSnapshot)
    {
        var expectedType = IsVideoWorkspace ? GenerationMediaType.Video : GenerationMediaType.Image;
        // A template for the other media type is refused, and the current variables and prompt
        // stay as they were.
        if (template.Definition.ParsedMediaType != expectedType)
        {
            PromptTemplateStatus = "该模板与当前工作区不兼容。";
            return;
        }

        if (IsVideoWorkspace) _rememberedVideoTemplateId = template.Id;
        else _rememberedImageTemplateId = template.Id;

        PromptTemplateVariables.Clear();
        foreach (var definition in template.Definition.Variables)
        {
            // A value remembered for the same key, even from another template, takes priority over
            // the template default.
            var value = _promptTemplateVariableMemory.TryGetValue(definition.Key, out var remembered)
                ? remembered
                : definition.Default;
            // A remembered enum value that the template does not allow falls back to the default.
            // For example, remembered "night" against allowed values "day" and "dusk" yields the
            // default.
            if (definition.IsEnum && !definition.Values.Contains(value, StringComparer.Ordinal))
                value = definition.Default;
            PromptTemplateVariables.Add(new PromptTemplateVariableViewModel(
                definition,
                value,
                OnPromptTemplateVariableChanged));
        }

        OnPropertyChanged(nameof(HasPromptTemplateVariables));
        OnPropertyChanged(nameof(PromptHighlightTerms));

        // Without a snapshot, only the variable list is rebuilt, and the prompt text the user
        // already has is kept.
        if (captureSnapshot)
            RenderSelectedPromptTemplate();

        PromptTemplateStatus = $"已载入“{template.Definition.Title}”，可继续编辑。";
        StatusMessage = PromptTemplateStatus;
    }

    private void OnPromptTemplateVariableChanged(PromptTemplateVariableViewModel variable, string previousValue, string currentValue)
    {
        // A blank value is forgotten rather than stored, so the next template falls back to its
        // default.
        if (string.IsNullOrWhiteSpace(variable.Value))
            _promptTemplateVariableMemory.Remove(variable.Key);
        else
            _promptTemplateVariableMemory[variable.Key] = variable.Value.Trim();

        // The interpolation yields the placeholder "{{key}}" for blank values. Key "style" cleared
        // from "oil" makes the new token "{{style}}", and setting it back replaces "{{style}}"
        // with the value.
        var oldToken = string.IsNullOrWhiteSpace(previousValue) ? $"{{{{{variable.Key}}}}}" : previousValue.Trim();
        var newToken = string.IsNullOrWhiteSpace(currentValue) ? $"{{{{{variable.Key}}}}}" : currentValue.Trim();
        var prompt = IsVideoWorkspace ? VideoPrompt : Prompt;
        // If the old text is no longer in the prompt, it was edited by hand. The value is then
        // only remembered, and the prompt is left alone.
        if (prompt.IndexOf(oldToken, StringComparison.Ordinal) >= 0)
        {
            prompt = prompt.Replace(oldToken, newToken);
            if (IsVideoWorkspace) VideoPrompt = prompt;
            else Prompt = prompt;
        }
        else
        {
            PromptTemplateStatus = $"“{variable.Label}”已记住；当前提示词已手动改写，未强制覆盖。";
        }

        OnPropertyChanged(nameof(PromptHighlightTerms));
    }

    private void RenderSelectedPromptTemplate()
    {
        var selected = SelectedPromptTemplate;
        if (selected == null) return;

        // Each time, this starts again from the template body. Blank variables leave their
        // "{{key}}" placeholder in place so a later change can fill it.
        var rendered = selected.Definition.Body;
        foreach (var variable in PromptTemplateVariables)
        {
            if (!string.IsNullOrWhiteSpace(variable.Value))
                rendered = rendered.Replace($"{{{{{variable.Key}}}}}", variable.Value.Trim());
        }

        if (IsVideoWorkspace) VideoPrompt = rendered;
        else Prompt = rendered;
    }

    private void RefreshPromptTemplateOptions()
    {
        var mediaType = IsVideoWorkspace ? GenerationMediaType.Video : GenerationMediaType.Image;
        var selectedTemplate = SelectedPromptTemplate;

        var filtered = _allPromptTemplates
            .Where(t => t.Definition.ParsedMediaType == mediaType)
            .ToList();

        // A selected template of the right media type that is missing from the master list is put
        // first, so the selection survives the rebuild.
        if (selectedTemplate != null
            && selectedTemplate.Definition.ParsedMediaType == mediaType
            && !filtered.Contains(selectedTemplate))
        {
            filtered.Insert(0, selectedTemplate);
        }

        // The flag is raised while the list is cleared and refilled, and it is reset in finally so
        // an exception cannot leave it set.
        _isChangingPromptTemplateInternally = true;
        try
        {
            PromptTemplates.Clear();
            foreach (var template in filtered)
                PromptTemplates.Add(template);

            if (selectedTemplate != null && filtered.Contains(selectedTemplate))
                SelectedPromptTemplate = selectedTemplate;
        }
        finally
        {
            _isChangingPromptTemplateInternally = false;
        }
    }

    private void RestorePromptTemplateForCurrentWorkspace()
    {
        RefreshPromptTemplateOptions();
        var rememberedId = IsVideoWorkspace
            ? _rememberedVideoTemplateId
            : _rememberedImageTemplateId;

        // If nothing was remembered, or the remembered id is no longer listed, the selection
        // becomes null.
        var template = PromptTemplates.FirstOrDefault(
                           t => string.Equals(t.Id, rememberedId, StringComparison.Ordinal));

        _isChangingPromptTemplateInternally = true;
        try
        {
            SelectedPromptTemplate = template;
        }
        finally
        {
            _isChangingPromptTemplateInternally = false;
        }

        // The old workspace's variables are cleared first, and ApplyPromptTemplate then rebuilds
        // them without rewriting the prompt.
        PromptTemplateVariables.Clear();
        if (template != null)
            ApplyPromptTemplate(template, captureSnapshot: false);
        else
        {
            OnPropertyChanged(nameof(HasPromptTemplateVariables));
            OnPropertyChanged(nameof(PromptHighlightTerms));
        }
    }

    private static Tuple<string, System.Windows.Media.Imaging.BitmapImage> ValidateInputImage(
        string? path,
        string inputName,
        bool enforceAspectRatio)
    {
        // Failures are reported by throwing InvalidOperationException with a message that names
        // the input, and callers are left to show it.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException($"选择的{inputName}不存在。");

        var extension = Path.GetExtension(path);
        // Only the file name extension is checked here; the content is decoded later by LoadImage.
        if (!string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{inputName}必须是 PNG、JPEG 或 WebP 格式。");

        var length = new FileInfo(path).Length;
        // This limit is 20 × 1024 × 1024 = 20,971,520 bytes.
        const long maximumBytes = 20L * 1024L * 1024L;
        if (length > maximumBytes)
            throw new InvalidOperationException($"{inputName}不能超过 20 MB。");

        var fullPath = Path.GetFullPath(path);
        var image = LoadImage(fullPath);
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
            throw new InvalidOperationException($"无法读取{inputName}尺寸。");

        // Width divided by height, checked only when asked. For example, 1920×1080 gives about
        // 1.78 and passes, while 4000×1000 gives 4 and is refused.
        var ratio = image.PixelWidth / (double)image.PixelHeight;
        var minimum = 1d / 3d;
        var maximum = 3d;
        if (enforceAspectRatio && (ratio < minimum || ratio > maximum))
            throw new InvalidOperationException($"{inputName}宽高比必须在 1:3 到 3:1 之间。");

        // The full path is returned with the decoded image, so the caller does not have to resolve
        // the path again.
        return Tuple.Create(fullPath, image);
    }
}
