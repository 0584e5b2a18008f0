/*
 * Drives the image side of the render window: a viewport capture becomes the base image, and
 * GenerateImageAsync builds a request from it and passes it to the task coordinator. The fields
 * _baseImagePath, _depthImagePath and _inputPixelSize are written by capture and the workspace
 * switches and read when a request is built. _isGenerating is set for a whole run and read by the
 * Can* predicates, with RefreshCommandStates called after each change. Progress reports add or
 * update task cards, and the final record updates the card, selection, status and saved settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PriviRo.AiRender.Core.Capabilities;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.UI.Controls;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Capture is blocked during a run, because it replaces the base and depth paths a run reads.
    /// </summary>
    private bool CanCaptureViewport() => !_isGenerating;

    private bool CanCaptureVideoFirstFrame() => !_isGenerating;

    private bool CanRefreshModels() => !_isRefreshingModels;

    /// <summary>
    /// Clearing the base image needs both an idle window and a base image path.
    /// </summary>
    private bool CanClearBaseImage() => !_isGenerating && !string.IsNullOrWhiteSpace(_baseImagePath);

    private bool CanClearReferenceImages() => !_isGenerating && ReferenceImages.Count > 0;

    /// <summary>
    /// The summary is shown whole and split into prefix and count, so all four parts are raised.
    /// </summary>
    private void NotifyFlowSummaryChanged()
    {
        OnPropertyChanged(nameof(FlowSummary));
        OnPropertyChanged(nameof(FlowSummaryPrefix));
        OnPropertyChanged(nameof(FlowSummaryCountText));
        OnPropertyChanged(nameof(FlowSummaryCountForeground));
    }

    /// <summary>
    /// Reads the whole file at once, so the file is not kept open and may later be deleted; the
    /// frozen image can be used from any thread.
    /// </summary>
    private static BitmapImage LoadImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // A capture written again to the same path is decoded fresh, not taken from WPF's image
        // cache.
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // The URI must be absolute, so a relative path is resolved against the current directory
        // first.
        image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// 获取 Rhino 视窗截图作为基础图片，按当前输出规格截取，并按需附带深度图。
    /// </summary>
    private async Task CaptureViewportAsync()
    {
        // A failure anywhere is shown in the status; if LoadImage throws, the base image fields
        // set above stay changed.
        try
        {
            StatusMessage = "正在捕获 Rhino 视窗…";
            // The preset's pixel size is used for the capture, so the base image has the size of
            // the chosen output.
            OutputPreset preset = GetCurrentOutputPreset();
            // ConfigureAwait(true) resumes on the UI thread, where the bound properties below are
            // set.
            ViewportCapturePackage package = await _captureService.CaptureAsync(
                new CaptureRequest
                {
                    PixelSize = preset.CapturePixelSize, DrawGrid = false, DrawAxes = false, DrawGridAxes = false,
                    TransparentBackground = false, ScaleScreenItems = true, IncludeDepthMap = CaptureDepthMap
                },
                CancellationToken.None).ConfigureAwait(true);
            _baseImagePath = package.ColorImagePath;
            _baseImageFromViewport = true;
            _inputPixelSize = package.PixelSize;
            // A capture service that cannot make a depth map leaves its path empty.
            _depthImagePath = CaptureDepthMap && !string.IsNullOrWhiteSpace(package.DepthImagePath) ? package.DepthImagePath : null;
            // Three cases: depth path kept gives the generated text; depth asked but none returned
            // gives the failure text; depth not asked gives the advice to enable it.
            DepthMapDescription = _depthImagePath is not null
                ? "已生成当前视窗机位的深度图。"
                : CaptureDepthMap ? "当前视窗未能生成深度图。" : "建筑视窗生成建议开启。";
            // A video preview is cleared so the new still capture is what shows.
            PreviewVideoSource = null;
            PreviewImage = LoadImage(package.ColorImagePath);
            CaptureDetails = $"视窗截图：{package.PixelSize} · {package.Camera.ViewName}";
            BaseImageDescription = $"Rhino 视窗截图 · {package.PixelSize}";
            StatusMessage = "视窗截图成功，可以开始 AI 渲染。";
            UpdateOutputCountCapability();
            NotifyFlowSummaryChanged();
            RefreshCommandStates();
        }
        catch (Exception exception)
        {
            StatusMessage = "视窗截图失败：" + exception.Message;
            StatusForeground = ErrorStatusBrush;
        }
    }

    /// <summary>
    /// 提交图片生成任务：无基础图时文生图，有基础图时图生图，局部修改时附带选区。
    /// </summary>
    private async Task GenerateImageAsync()
    {
        // The outer try covers validation and the mask export, which run before _isGenerating is
        // set; the inner try covers the run and always resets the run state in its finally.
        try
        {
            if (SelectedModel is null || string.IsNullOrWhiteSpace(Prompt))
            {
                StatusMessage = "请选择 Seedream 模型并输入提示词。";
                StatusForeground = ErrorStatusBrush;
                return;
            }

            // The selection is exported before the run starts, so later mask edits do not change
            // what is sent.
            MaskExportPackage? mask = null;
            if (IsLocalEdit)
            {
                // Local edit needs all three: an exporter, a base image and a drawn selection;
                // otherwise nothing starts.
                if (MaskExporter is null || string.IsNullOrWhiteSpace(_baseImagePath) || !HasMask)
                {
                    StatusMessage = "请先创建局部修改选区。";
                    StatusForeground = ErrorStatusBrush;
                    return;
                }

                // An exception from the exporter reaches the outer catch before any run state has
                // changed.
                mask = MaskExporter();
            }

            // Set before the first await, so the dependent commands are already disabled once
            // RefreshCommandStates runs.
            _isGenerating = true;
            RefreshCommandStates();
            // Each run gets its own source; the finally disposes it and sets the field to null
            // once the run ends.
            _generationCancellation = new CancellationTokenSource();
            try
            {
                // Settings are loaded and upgraded on every run, so the provider id and the values
                // saved below come from the current stored file.
                AiRenderSettings settings = AiRenderSettingsMigration.Upgrade(
                    await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true));
                OutputPreset preset = GetCurrentOutputPreset();
                // Absent paths and bounds are sent as empty strings; native masking is asked only
                // in local edit and only for a model whose capabilities allow it. ClientRequestId
                // is a fresh GUID in "N" form, 32 hex digits without hyphens.
                ImageGenerationRequest request = new()
                {
                    ProviderId = settings.VolcengineArk.ProviderId,
                    ModelId = SelectedModel.ModelId,
                    Prompt = Prompt.Trim(),
                    BaseImagePath = _baseImagePath ?? string.Empty,
                    DepthImagePath = _depthImagePath ?? string.Empty,
                    IsLocalEdit = IsLocalEdit,
                    MaskImagePath = mask?.MaskPath ?? string.Empty,
                    RegionGuideImagePath = mask?.RegionGuidePath ?? string.Empty,
                    RegionBounds = mask?.RegionBounds ?? string.Empty,
                    UseNativeMask = IsLocalEdit && ImageModelCapabilityResolver.Resolve(SelectedModel.ModelId).SupportsNativeMask,
                    ReferenceImagePaths = ReferenceImages.Select(item => item.Path).ToArray(),
                    OutputSize = preset.CapturePixelSize,
                    ProviderResolutionValue = preset.ProviderValue,
                    OutputCount = OutputCount,
                    ClientRequestId = Guid.NewGuid().ToString("N")
                };
                // Created on the UI thread, so reports arrive there; the first report of a new
                // task adds its card.
                Progress<TaskProgress> taskProgress = new(progress =>
                {
                    // Matched by ordinal task id, so only the first report of a task inserts a
                    // card; later reports update it.
                    if (!Tasks.Any(item => string.Equals(item.TaskId, progress.TaskId, StringComparison.Ordinal)))
                    {
                        AddTaskCard(progress.TaskId, isVideo: false);
                    }

                    SetProgress(progress.TaskId, progress);
                });
                GenerationTaskRecord completed = await _taskCoordinator.RunImageAsync(
                        request,
                        taskProgress,
                        _generationCancellation.Token)
                    .ConfigureAwait(true);
                // The card is null if no progress was reported for this task; ApplyRecord and the
                // preview are then skipped.
                TaskCardViewModel? createdCard = Tasks.FirstOrDefault(
                    candidate => string.Equals(candidate.TaskId, completed.TaskId, StringComparison.Ordinal));
                createdCard?.ApplyRecord(completed);
                // Only a completed run records the model as validated; other outcomes leave the
                // last validation as it was.
                if (completed.State == GenerationTaskState.Completed)
                {
                    ShowCompletedTask(createdCard);
                    // The settings page reports a model as verified once it has generated.
                    settings.VolcengineArk.LastValidatedModelId = completed.ModelId;
                    settings.VolcengineArk.LastModelValidatedAtUtc = DateTimeOffset.UtcNow;
                }

                // Settings are saved after every run that returns a record, whatever its state.
                ApplyWorkspacePreferences(settings);
                await _settingsStore.SaveAsync(settings, CancellationToken.None).ConfigureAwait(true);
                // For task id "3f2a9c1e7b44..." with 2 results the message uses "3f2a9c1e" and 2;
                // without a card the full id is shown.
                StatusMessage = completed.State == GenerationTaskState.Completed
                    ? $"图片生成完成，任务 {createdCard?.ShortId ?? completed.TaskId}，共 {completed.Results.Count} 张。"
                    : completed.FailureMessage ?? "图片任务未完成。";
                // Only Failed turns the status to the error brush; other unfinished states show
                // their message in the current brush.
                if (completed.State == GenerationTaskState.Failed)
                {
                    StatusForeground = ErrorStatusBrush;
                }
            }
            catch (Exception exception)
            {
                // Errors from loading settings, the run or saving land here; the finally still
                // resets the run state.
                StatusMessage = $"无法启动图片生成：{exception.Message}";
                StatusForeground = ErrorStatusBrush;
            }
            finally
            {
                // Disposing and nulling before clearing the flag leaves no stale source once the
                // commands become enabled again.
                _generationCancellation.Dispose();
                _generationCancellation = null;
                _isGenerating = false;
                RefreshCommandStates();
            }
        }
        catch (Exception exception)
        {
            StatusMessage = $"发起图片任务失败：{exception.Message}";
            StatusForeground = ErrorStatusBrush;
        }
    }

    private TaskCardViewModel AddTaskCard(string taskId, bool isVideo)
    {
        TaskCardViewModel card = new(taskId) { IsVideo = isVideo };
        // Inserted at index 0, so the newest task is first in the list.
        Tasks.Insert(0, card);
        return card;
    }

    /// <summary>
    /// Same work as the progress handler of a new video run, for a task already in the list.
    /// </summary>
    private void SetProgress(string taskId, TaskProgress progress)
    {
        TaskCardViewModel? card = Tasks.FirstOrDefault(
            item => string.Equals(item.TaskId, taskId, StringComparison.Ordinal));
        card?.ApplyProgress(progress);
        // A selected card that is a separate object with the same id gets the same progress, so
        // both show one state.
        if (SelectedTask is not null && !ReferenceEquals(SelectedTask, card)
            && string.Equals(SelectedTask.TaskId, taskId, StringComparison.Ordinal))
        {
            SelectedTask.ApplyProgress(progress);
        }

        // Every report replaces the status text with its own message.
        StatusMessage = progress.Message;
    }

    /// <summary>
    /// Selects a finished task so its result is previewed; an already selected card is shown
    /// again, because selecting it a second time changes nothing.
    /// </summary>
    private void ShowCompletedTask(TaskCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        if (!ReferenceEquals(SelectedTask, card))
        {
            SelectedTask = card;
            return;
        }

        NotifyResultNavigationChanged();
        ShowTaskResult(card);
    }

    /// <summary>
    /// 进入视频工作区。
    /// </summary>
    public void EnterVideoWorkspace()
    {
        PreviewVideoSource = null;
        PreviewImage = null;
        IsLocalEdit = false;
        HasMask = false;
        IsVideoWorkspace = true;
        // A selected video task is shown right away and the first-frame hint is skipped.
        if (SelectedTask is { IsVideo: true })
        {
            ShowTaskResult(SelectedTask);
            return;
        }

        // An existing base image is kept as the first frame; only its absence changes the
        // description.
        if (string.IsNullOrWhiteSpace(_baseImagePath))
            BaseImageDescription = "尚未添加；视频生成必须提供首帧。";
        StatusMessage = "已切换到视频生成。";
    }

    /// <summary>
    /// 进入局部修改：选中的图片结果成为要修改的基础图；没有结果时修改已载入的基础图。
    /// </summary>
    public void EnterLocalEdit()
    {
        // Only an image task with a selected result replaces the base image; a load failure is
        // reported and the mode stays unchanged.
        if (SelectedTask is { IsVideo: false } && HasSelectedResult)
        {
            try
            {
                LoadBaseImage(CurrentResultPath!);
            }
            catch (InvalidOperationException exception)
            {
                ReportInputError("无法局部修改当前结果：" + exception.Message);
                return;
            }
        }

        PreviewVideoSource = null;
        IsVideoWorkspace = false;
        IsLocalEdit = true;
        HasMask = false;
        // The message depends on whether a base image exists after the step above.
        StatusMessage = string.IsNullOrWhiteSpace(_baseImagePath)
            ? "局部修改需要先添加基础图片或选择图片结果。"
            : "请使用矩形、套索或画笔创建修改选区。";
    }

    /// <summary>
    /// 把当前图片结果设为视频首帧并切换到视频工作区。
    /// </summary>
    /// <exception cref="InvalidOperationException">当前没有可发送的图片结果。</exception>
    public void SendCurrentResultToVideo()
    {
        // Callers should check CanSendCurrentResultToVideo first; otherwise this throws.
        if (!CanSendCurrentResultToVideo)
        {
            throw new InvalidOperationException("当前没有可发送的图片结果。");
        }

        UseExtractedVideoFrame(CurrentResultPath!);
        IsLocalEdit = false;
        HasMask = false;
        BaseImageDescription = $"图片结果 · {_inputPixelSize}";
        StatusMessage = "当前结果已设为视频首帧。";
    }
}
