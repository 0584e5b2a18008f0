/*
 * Keeps the image and video settings in line with the chosen models and output sizes. Model id
 * lists are rebuilt into the available-model collections while a flag is raised. The selection is
 * then restored or defaulted, and the limits that depend on it are recomputed: output count for
 * images, and aspect ratio, resolution and duration for video. When the image or video spec
 * changes, a base image captured from the viewport is discarded, because its pixel size no longer
 * matches. Current workspace choices are written into the settings object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using PriviRo.AiRender.Core;
using PriviRo.AiRender.Core.Capabilities;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.UI.Commands;
using PriviRo.AiRender.UI.Services;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Local edit always yields exactly one output. Otherwise the model's limit is capped by a
    /// budget of 15 input images minus those already used. For example, 3 reference images plus a
    /// base image and a depth map leave 15 - 4 - 1 = 10, so a model allowing 4 gets 4. With 14
    /// references and a base image the budget is 0, and Math.Max still lifts the maximum to 1.
    /// </summary>
    private void UpdateOutputCountCapability()
    {
        if (IsLocalEdit)
        {
            MaximumOutputCount = 1;
            OutputCount = 1;
            return;
        }

        ImageModelCapabilities capabilities =
            ImageModelCapabilityResolver.Resolve(SelectedModel?.ModelId);
        var maximumOutputCount = capabilities.MaxOutputImages;
        // The base image takes one slot of the same budget as the reference images.
        var referenceImageCount = this.ReferenceImages.Count
            + (this._baseImagePath is null ? 0 : 1);
        var hasDepthMap = this._depthImagePath is not null;
        var remainingImageCount = 15 - referenceImageCount - (hasDepthMap ? 1 : 0);
        this.MaximumOutputCount = Math.Max(1, Math.Min(
            maximumOutputCount,
            remainingImageCount));
    }

    /// <summary>
    /// A missing model is stored as an empty string rather than null.
    /// </summary>
    private void ApplyWorkspacePreferences(AiRenderSettings settings)
    {
        settings.ImageWorkspace.LastSelectedModelId = this.SelectedModel?.ModelId ?? string.Empty;
        settings.ImageWorkspace.AspectRatio = this.SelectedAspectRatio;
        settings.ImageWorkspace.Resolution = this.SelectedResolution;
        settings.ImageWorkspace.OutputCount = this.OutputCount;
        settings.ImageWorkspace.Prompt = this.Prompt;
        settings.ImageWorkspace.CaptureDepthMap = this.CaptureDepthMap;
        settings.ImageWorkspace.LastPromptTemplateId = _rememberedImageTemplateId;

        settings.VideoWorkspace.LastSelectedModelId =
            this.SelectedVideoModel?.ModelId ?? string.Empty;
        settings.VideoWorkspace.AspectRatio = this.SelectedVideoAspectRatio;
        settings.VideoWorkspace.Resolution = this.SelectedVideoResolution;
        settings.VideoWorkspace.DurationSeconds = this.SelectedVideoDurationSeconds;
        settings.VideoWorkspace.Prompt = this.VideoPrompt;
        settings.VideoWorkspace.GenerateAudio = this.GenerateVideoAudio;
        settings.VideoWorkspace.LastPromptTemplateId = _rememberedVideoTemplateId;
        // Builds a new collection from the remembered template variables, with ordinal,
        // case-sensitive keys.
        settings.PromptTemplateVariables = new(
            this._promptTemplateVariableMemory,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Only a base image that came from the viewport is dropped; one loaded another way is kept.
    /// The depth map is cleared with it because it belongs to that capture.
    /// </summary>
    private void OnOutputSpecChanged()
    {
        if (this._baseImageFromViewport && this._baseImagePath is not null)
        {
            this._baseImagePath = null;
            this._depthImagePath = null;
            this.DepthMapDescription = "规格已变化，请重新获取深度图。";
            this._inputPixelSize = null;
            this._baseImageFromViewport = false;
            this.PreviewImage = null;
            this.BaseImageDescription = "规格已变化，请重新获取 Rhino 视窗截图。";
            this.StatusMessage = "比例或分辨率已变化，请重新获取 Rhino 视窗截图。";
            // Dropping the base image and depth map frees input slots, so the output-count limit
            // is recomputed.
            this.UpdateOutputCountCapability();
        }

        this.UpdateOutputSpecSummary();
        this.NotifyFlowSummaryChanged();
        this.RefreshCommandStates();
    }

    private void UpdateOutputSpecSummary()
    {
        OutputPreset preset = GetCurrentOutputPreset();
        CaptureDetails =
            $"本次视窗截图：{preset.CapturePixelSize} · API：{preset.ProviderValue}";
    }

    /// <summary>
    /// In the "维持比例" mode with a known input size, the long side is scaled to the resolution target
    /// and the aspect ratio is kept. Example: 1920x1080 at 4K gives scale 4096/1920 ≈ 2.133, so
    /// 4096x2304. Any resolution other than 1K or 4K targets 2048.
    /// </summary>
    private OutputPreset GetCurrentOutputPreset()
    {
        if (this.SelectedAspectRatio == "维持比例" && this._inputPixelSize is not null)
        {
            var targetLongSide = this.SelectedResolution == "1K"
                ? 1_024
                : this.SelectedResolution == "4K"
                    ? 4_096
                    : 2_048;
            var width = this._inputPixelSize.Width;
            var height = this._inputPixelSize.Height;
            var scale = (double)targetLongSide / Math.Max(width, height);
            var scaledWidth = Math.Max(1, (int)Math.Round(width * scale));
            var scaledHeight = Math.Max(1, (int)Math.Round(height * scale));
            return
                new OutputPreset
                {
                    UiValue = this.SelectedResolution,
                    AspectRatio = "维持比例",
                    ProviderValue = this.SelectedResolution,
                    CapturePixelSize = new PixelSize(scaledWidth, scaledHeight)
                };
        }

        // Without an input size, "维持比例" falls back to the 16:9 preset.
        return SizeResolver.Resolve(
            this.SelectedResolution,
            this.SelectedAspectRatio == "维持比例"
                ? "16:9"
                : this.SelectedAspectRatio);
    }

    private void ApplyModelIds(IEnumerable<string> modelIds, string? preferredModelId)
    {
        // The preferred id is appended, blanks are dropped, and duplicates differing only in case
        // are removed, keeping the first occurrence.
        string[] modelIdList = [.. (modelIds ?? [])
            .Concat(
                string.IsNullOrWhiteSpace(preferredModelId)
                    ? []
                    : [preferredModelId!])
            .Where(static modelId => !string.IsNullOrWhiteSpace(modelId))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        // The current selection wins over the preferred id. Matching below is ordinal, so an id
        // that survived deduplication in a different case is not found, and the first model is
        // selected instead.
        var selectedModelId = this.SelectedModel?.ModelId ?? preferredModelId;
        // The flag stays raised for the whole rebuild, including the Clear that empties the
        // selection's source. The finally block lowers it even if an add or the selection setter
        // throws.
        this._isApplyingModelCatalog = true;
        try
        {
            this.AvailableModels.Clear();
            foreach (var modelId in modelIdList)
            {
                this.AvailableModels.Add(new ImageModelOption(modelId, modelId));
            }

            this.SelectedModel = this.AvailableModels.FirstOrDefault(model =>
                    string.Equals(model.ModelId, selectedModelId, StringComparison.Ordinal)) ??
                this.AvailableModels.FirstOrDefault();
        }
        finally
        {
            this._isApplyingModelCatalog = false;
        }

        // A different model can allow a different number of outputs.
        UpdateOutputCountCapability();
    }

    private void ApplyVideoModelIds(IEnumerable<string> modelIds)
    {
        // Only ids accepted by VideoModelCatalog.IsVideoModel are kept, and there is no preferred
        // id to merge in.
        string[] resolvedModelIds = [.. (modelIds ?? [])
            .Where(VideoModelCatalog.IsVideoModel)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        var selectedModelId = this.SelectedVideoModel?.ModelId;
        // The duration is read before the rebuild, since changing the selected model below may
        // change it.
        var selectedDuration = this.SelectedVideoDurationSeconds;
        this._isApplyingVideoModelCatalog = true;
        try
        {
            this.AvailableVideoModels.Clear();
            foreach (var modelId in resolvedModelIds)
            {
                this.AvailableVideoModels.Add(new ImageModelOption(modelId, modelId));
            }
            this.SelectedVideoModel = this.AvailableVideoModels.FirstOrDefault(model =>
                    string.Equals(model.ModelId, selectedModelId, StringComparison.Ordinal)) ??
                this.AvailableVideoModels.FirstOrDefault();
        }
        finally
        {
            this._isApplyingVideoModelCatalog = false;
        }

        // A duration remembered for the newly selected model takes precedence over the one in
        // effect before the rebuild.
        var duration = this.SelectedVideoModel is not null &&
            this._videoDurationByModelId.TryGetValue(
                this.SelectedVideoModel.ModelId,
                out var remembered)
                ? remembered
                : selectedDuration;
        this.ApplyVideoCapabilities(this.SelectedVideoModel?.ModelId, duration);
    }

    /// <summary>
    /// Each current choice is kept if the model supports it. Otherwise it falls back to a default
    /// or to the first supported value. Example: resolution 1080p on a model offering 480p and 720p
    /// becomes 720p. Duration 5 stays when supported; if only 4 and 8 are offered, it becomes 4.
    /// </summary>
    private void ApplyVideoCapabilities(
        string? modelId,
        int? preferredDuration = null)
    {
        VideoModelCapabilities capabilities =
            VideoModelCapabilityResolver.Resolve(modelId);
        var previousAspectRatio = this.SelectedVideoAspectRatio;
        var previousResolution = this.SelectedVideoResolution;
        var previousDuration = preferredDuration ?? this.SelectedVideoDurationSeconds;
        var aspectRatio = capabilities.AspectRatios.Contains(previousAspectRatio)
            ? previousAspectRatio
            : "16:9";
        var resolution = capabilities.Resolutions.Contains(previousResolution)
            ? previousResolution
            : capabilities.Resolutions.Contains("720p")
                ? "720p"
                : capabilities.Resolutions[0];
        var duration = capabilities.Durations.Contains(previousDuration)
            ? previousDuration
            : capabilities.Durations.Contains(5)
                ? 5
                : capabilities.Durations[0];

        SynchronizeOptions(
            this.AvailableVideoAspectRatios,
            capabilities.AspectRatios,
            aspectRatio,
            value => this.SelectedVideoAspectRatio = value);
        SynchronizeOptions(
            this.AvailableVideoResolutions,
            capabilities.Resolutions,
            resolution,
            value => this.SelectedVideoResolution = value);
        SynchronizeOptions(
            this.AvailableVideoDurations,
            capabilities.Durations,
            duration,
            value => this.SelectedVideoDurationSeconds = value);
    }

    /// <summary>
    /// Edits the bound collection in place with adds, removes and moves rather than replacing it.
    /// Example: target [5,10], desired [4,8,12], selected 8. Adding gives [5,10,4,8,12]; 8 is
    /// selected while it is present; removal gives [4,8,12], already in order.
    /// </summary>
    private static void SynchronizeOptions<T>(
        ObservableCollection<T> target,
        IReadOnlyList<T> desired,
        T selected,
        Action<T> select)
    {
        foreach (T value in desired)
        {
            if (!target.Contains(value))
            {
                target.Add(value);
            }
        }
        // Selecting before removal means the new value is already in the collection and the old
        // one is not yet gone when the setter runs.
        select(selected);
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (!desired.Contains(target[index]))
            {
                target.RemoveAt(index);
            }
        }
        // After removal the target holds the desired values, so each IndexOf finds its item.
        // Moving it into place makes the order match the desired list.
        for (var index = 0; index < desired.Count; index++)
        {
            var sourceIndex = target.IndexOf(desired[index]);
            if (sourceIndex != index)
            {
                target.Move(sourceIndex, index);
            }
        }
    }

    /// <summary>
    /// Refreshes the video summary and whether video generation can run.
    /// </summary>
    private void NotifyVideoEstimateChanged()
    {
        OnPropertyChanged(nameof(VideoFlowSummary));
        this.GenerateVideoCommand.RaiseCanExecuteChanged();
        // A viewport-captured first frame is discarded only while the video workspace is active.
        // Unlike the image path, the depth map and output-count limit are left untouched.
        if (this._baseImageFromViewport)
        {
            if (this.IsVideoWorkspace)
            {
                this._baseImagePath = null;
                this._inputPixelSize = null;
                this._baseImageFromViewport = false;
                this.PreviewImage = null;
                this.BaseImageDescription = "视频规格已变化，请重新获取 Rhino 首帧。";
                this.StatusMessage = "视频比例或分辨率已变化，请重新获取首帧。";
                this.RefreshCommandStates();
            }
        }
    }
}
