/*
 * Tracks the selected task and switches the window between image and video workspaces. It also
 * validates and loads base images, turns an extracted video frame into the new first frame, and
 * reports input status. Selecting a task resets result navigation. A video task then clears depth,
 * local-edit and mask state, while an image task clears the video preview, and both end by showing
 * the task's result. Loading a base image or a frame rewrites the shared fields _baseImagePath,
 * _inputPixelSize, _baseImageFromViewport and _depthImagePath before the dependent capability,
 * summary and command states are refreshed.
 */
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

    public ObservableCollection<TaskCardViewModel> Tasks => _tasks;

    public TaskCardViewModel? SelectedTask
    {
        get => _selectedTask;
        set
        {
            // SetProperty returns false for an unchanged value, so reselecting the same task keeps
            // the current result index and workspace.
            if (!SetProperty(ref _selectedTask, value)) return;
            _selectedResultIndex = 0;
            NotifyResultNavigationChanged();
            // A null selection still resets navigation but leaves the workspace flags as they are.
            if (value is null) return;
            // Video tasks use no image depth map, so the depth path, local edit and mask are all
            // dropped.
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
            // Runs after the workspace flags are set, so the result is shown in the matching
            // workspace.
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
        // The guard avoids cancelling twice. The same source also stops resumed video tasks.
        if (!_recoveryCancellation.IsCancellationRequested)
            _recoveryCancellation.Cancel();
    }

    /// <summary>
    /// 加载基础图片。
    /// </summary>
    /// <param name="path">文件路径。</param>
    /// <exception cref="InvalidOperationException">基础图片状态或请求结果无效。</exception>
    public void LoadBaseImage(string path)
    {
        // Checks run in order (existence, extension, size, dimensions, ratio), and each failure
        // throws before any field changes, so a rejected file leaves the current base image in
        // place.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new InvalidOperationException("选择的基础图片不存在。");
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("基础图片必须是 PNG、JPEG 或 WebP 格式。");
        // The limit is 20,971,520 bytes; a file one byte larger is rejected.
        if (new FileInfo(path).Length > 20 * 1024 * 1024) throw new InvalidOperationException("基础图片不能超过 20 MB。");
        var image = LoadImage(path);
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0) throw new InvalidOperationException("无法读取基础图片尺寸。");
        double ratio = (double)image.PixelWidth / image.PixelHeight;
        // For example, 1920×1080 gives about 1.78 and passes, 4000×1000 gives 4 and fails, and
        // 3000×1000 gives exactly 3 and passes because only values above 3 are rejected.
        if (ratio is < 1d / 3d or > 3d) throw new InvalidOperationException("基础图片宽高比必须在 1:3 到 3:1 之间。");
        // An uploaded file carries no Rhino depth, so any earlier viewport depth path is
        // discarded.
        _baseImageFromViewport = false;
        _depthImagePath = null;
        DepthMapDescription = "上传基础图不包含 Rhino 深度信息。";
        _baseImagePath = Path.GetFullPath(path);
        _inputPixelSize = new PixelSize(image.PixelWidth, image.PixelHeight);
        PreviewVideoSource = null;
        PreviewImage = image;
        SelectedAspectRatio = "维持比例";
        BaseImageDescription = $"{Path.GetFileName(path)} · {image.PixelWidth} × {image.PixelHeight}";
        StatusMessage = "基础图片已载入；输出比例已切换为维持比例。";
        // These refreshes run last so they read the new base image and pixel size.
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
        // Unlike ReportAdjustment, this also switches to the error brush.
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
        // Both previews are cleared first; an image task then repaints its result and returns,
        // skipping the placeholder texts.
        PreviewVideoSource = null;
        PreviewImage = null;
        IsVideoWorkspace = false;
        if (SelectedTask is { IsVideo: false })
        {
            ShowTaskResult(SelectedTask);
            return;
        }

        // Placeholder texts are written only when no base image or depth map exists, so existing
        // descriptions survive.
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
        // Item1 becomes the stored base path and Item2 supplies the pixel size and preview.
        var validated = ValidateInputImage(path, "视频帧", true);
        _baseImagePath = validated.Item1;
        _inputPixelSize = new PixelSize(validated.Item2.PixelWidth, validated.Item2.PixelHeight);
        _baseImageFromViewport = false;
        _depthImagePath = null;
        PreviewVideoSource = null;
        PreviewImage = validated.Item2;
        // The frame becomes the base for the next video, so the workspace stays on video and the
        // old depth path is cleared.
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
        // The selected task and the base image are left untouched.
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
        // The mask flag is always stored, but the status text changes only in local-edit mode.
        if (IsLocalEdit) StatusMessage = hasMask ? LocalEditCapabilityMessage : "请使用矩形、套索或画笔创建修改选区。";
    }
}
