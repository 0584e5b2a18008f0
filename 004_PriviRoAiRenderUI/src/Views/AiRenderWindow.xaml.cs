/*
 * Code-behind for the AI render workbench window, which relays clicks, drags, pastes and keyboard
 * input to the view model and hosts a mask editor and a video preview. The constructor hands the
 * mask editor's export method to the view model and subscribes to view model changes. A change to
 * the preview video source clears the player and then reloads it later at a lower dispatcher
 * priority. Each deferred load or autoplay checks a generation counter, so stale callbacks do
 * nothing. Closing runs twice: the first attempt is cancelled while preferences are saved, then
 * the window closes itself.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PriviRo.AiRender.UI.Controls;
using PriviRo.AiRender.UI.ViewModels;
using Microsoft.Win32;

namespace PriviRo.AiRender.UI.Views;

/// <summary>
/// Rhino AI 渲染工作台窗口。
/// </summary>
public partial class AiRenderWindow : Window
{
    private readonly AiRenderWindowViewModel _viewModel;
    private bool _isTaskQueueCollapsed;
    /// <summary>
    /// Set once the first close attempt has begun saving, so repeated close requests during the
    /// save are cancelled and ignored.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Set after preferences are saved, so the window's own later Close call passes through
    /// OnClosing without being cancelled.
    /// </summary>
    private bool _allowClose;
    private bool _isMaskVisible = true;
    private readonly DispatcherTimer _videoPositionTimer;
    /// <summary>
    /// True while the mouse button is down on the position slider; the timer then stops writing the
    /// slider, and slider changes seek the video.
    /// </summary>
    private bool _isSeekingVideo;
    private bool _isVideoPlaying;
    private bool _isVideoMuted;
    /// <summary>
    /// Last volume above the near-zero threshold; restored on unmute and applied on every load, so
    /// muting never loses the chosen level.
    /// </summary>
    private double _lastVideoVolume = 0.8d;
    /// <summary>
    /// Incremented by every release of the main preview; a deferred callback captures it and does
    /// nothing if it has changed by the time it runs.
    /// </summary>
    private int _videoOpenGeneration;
    /// <summary>
    /// Time of the most recent Play call, used by MediaEnded to detect an end event that arrives
    /// too soon after playback starts.
    /// </summary>
    private DateTime _videoPlaybackStartedUtc;

    /// <summary>
    /// 初始化侧边工具栏与全屏工作台。
    /// </summary>
    /// <param name="viewModel">打开窗口的一方提供的视图模型，同时作为绑定数据源。</param>
    public AiRenderWindow(AiRenderWindowViewModel viewModel)
    {
        // The view model is required because every handler reports results and errors through it.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _viewModel;
        // The timer starts disabled and only runs while the video plays, polling the position four
        // times a second.
        _videoPositionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250), IsEnabled = false };
        _videoPositionTimer.Tick += VideoPositionTimerTick;
        SetVideoPlayingState(false);
        MaskEditorControl.SetSelectionVisible(true);
        MaskEditorControl.MaskChanged += MaskEditorMaskChanged;
        GenerationCountControl.ValueCorrected += GenerationCountValueCorrected;
        // The view model gets the mask editor's export method as a delegate, so it can pull the
        // current mask package when it needs it.
        _viewModel.MaskExporter = MaskEditorControl.ExportPackage;
        _viewModel.PropertyChanged += ViewModelPropertyChanged;
        // Workspace initialization is asynchronous, so it waits until the window has loaded
        // instead of running in the constructor.
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    /// <summary>
    /// 切换到快速渲染工作区。
    /// </summary>
    private void QuickRenderClick(object sender, RoutedEventArgs eventArgs)
    {
        // The mask is cleared before the switch so a selection drawn for one image does not carry
        // into the next workspace.
        MaskEditorControl.ClearMask();
        _viewModel.EnterQuickRender();
    }

    /// <summary>
    /// 切换到左侧图片工作区。
    /// </summary>
    private void ImageWorkspaceClick(object sender, RoutedEventArgs eventArgs)
    {
        _viewModel.EnterImageWorkspace();
    }

    /// <summary>
    /// 切换到左侧视频工作区。
    /// </summary>
    private void VideoWorkspaceClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.ClearMask();
        _viewModel.EnterVideoWorkspace();
    }

    /// <summary>
    /// 切换到当前结果局部编辑工作区。
    /// </summary>
    private void LocalEditClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.ClearMask();
        _viewModel.EnterLocalEdit();
    }

    /// <summary>
    /// 选择任务后另存其结果图片或视频。
    /// </summary>
    private void TaskSaveResultMenuClick(object sender, RoutedEventArgs eventArgs)
    {
        // Selecting first matters because SaveCurrentResultClick reads the view model's current
        // result path and selected task.
        if (SelectTaskFromMenu(sender))
        {
            SaveCurrentResultClick(sender, eventArgs);
        }
    }

    /// <summary>
    /// 选择任务后进入局部编辑工作区。
    /// </summary>
    private void TaskLocalEditMenuClick(object sender, RoutedEventArgs eventArgs)
    {
        if (!SelectTaskFromMenu(sender))
        {
            return;
        }

        MaskEditorControl.ClearMask();
        _viewModel.EnterLocalEdit();
    }

    /// <summary>
    /// 选择任务后把成功结果传递给视频生成。
    /// </summary>
    private void TaskSendToVideoMenuClick(object sender, RoutedEventArgs eventArgs)
    {
        if (!SelectTaskFromMenu(sender))
        {
            return;
        }

        SendCurrentResultToVideoClick(sender, eventArgs);
    }

    /// <summary>
    /// 把当前成功结果发送到视频工作区和首帧。
    /// </summary>
    private void SendCurrentResultToVideoClick(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            MaskEditorControl.ClearMask();
            _viewModel.SendCurrentResultToVideo();
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError($"发送至视频生成失败：{exception.Message}");
        }
    }

    /// <summary>
    /// 复制任务执行时实际使用的提示词。
    /// </summary>
    private void CopyTaskPromptMenuClick(object sender, RoutedEventArgs eventArgs)
    {
        // The prompt is read straight from the clicked card, so copying does not change which task
        // is selected.
        if (sender is not FrameworkElement { DataContext: TaskCardViewModel task })
        {
            return;
        }

        try
        {
            Clipboard.SetText(task.PromptText);
            _viewModel.ReportAdjustment("已复制任务提示词。");
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError($"复制提示词失败：{exception.Message}");
        }
    }

    /// <summary>
    /// 所有任务菜单项共用的选择入口：锁定右键命中的任务卡，不触发打开详情。
    /// </summary>
    private bool SelectTaskFromMenu(object sender)
    {
        var element = sender as FrameworkElement;
        if (element?.DataContext is not TaskCardViewModel task)
        {
            return false;
        }

        // Only the selection is set, so the task is not opened for details; callers then act on
        // the view model's current task.
        _viewModel.SelectedTask = task;
        return true;
    }

    /// <summary>
    /// 切换为矩形遮罩工具。
    /// </summary>
    private void MaskRectangleClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.Tool = MaskDrawingTool.Rectangle;
    }

    /// <summary>
    /// 切换为套索遮罩工具。
    /// </summary>
    private void MaskLassoClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.Tool = MaskDrawingTool.Lasso;
    }

    /// <summary>
    /// 切换为画笔遮罩工具。
    /// </summary>
    private void MaskBrushClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.Tool = MaskDrawingTool.Brush;
    }

    /// <summary>
    /// 切换为橡皮擦遮罩工具。
    /// </summary>
    private void MaskEraserClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.Tool = MaskDrawingTool.Eraser;
    }

    /// <summary>
    /// 反转当前遮罩选择区。
    /// </summary>
    private void MaskInvertClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.InvertMask();
    }

    /// <summary>
    /// 清空当前遮罩。
    /// </summary>
    private void MaskClearClick(object sender, RoutedEventArgs eventArgs)
    {
        MaskEditorControl.ClearMask();
    }

    /// <summary>
    /// 切换遮罩选区的完全隐藏/完全显示状态。
    /// </summary>
    private void MaskVisibilityClick(object sender, RoutedEventArgs eventArgs)
    {
        // Visibility is all or nothing; the button label always names the action a next click will
        // take.
        _isMaskVisible = !_isMaskVisible;
        MaskEditorControl.SetSelectionVisible(_isMaskVisible);
        if (sender is Button button)
        {
            button.Content = _isMaskVisible ? "隐藏选区" : "显示选区";
        }
    }

    /// <summary>
    /// 遮罩变化时把是否存在遮罩同步给视图模型。
    /// </summary>
    private void MaskEditorMaskChanged(object sender, EventArgs eventArgs)
    {
        // Only a yes/no flag reaches the view model here; the mask pixels are pulled later through
        // MaskExporter.
        _viewModel.SetMaskState(MaskEditorControl.HasMask);
    }

    /// <summary>
    /// 在控件加载完成后初始化工作台。
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Unsubscribing first keeps workspace initialization to a single run even if Loaded is
        // raised again.
        Loaded -= OnLoaded;
        await _viewModel.InitializeWorkspaceAsync();
    }

    /// <summary>
    /// 异步保存工作台偏好。
    /// 第一次关闭事件会被取消；保存完成后仅执行一次最终关闭。
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs eventArgs)
    {
        // Second pass, which the window's own Close call triggers: drop the subscriptions and let
        // the close go ahead.
        if (_allowClose)
        {
            _viewModel.PropertyChanged -= ViewModelPropertyChanged;
            Closing -= OnClosing;
            return;
        }

        // Each close that arrives before saving finishes is cancelled, including any repeat clicks
        // while the save is running.
        eventArgs.Cancel = true;
        if (_isClosing)
        {
            return;
        }

        // Order matters: background work and the video player stop first, then the count field
        // commits its text so the saved preferences include the last typed value.
        _isClosing = true;
        _viewModel.StopBackgroundWork();
        ReleaseVideoPreview();
        GenerationCountControl.CommitInput();
        await _viewModel.PersistWorkspacePreferencesAsync();
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// 预览视频源变化时释放旧播放器，并在渲染优先级下载入新视频。
    /// </summary>
    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(AiRenderWindowViewModel.PreviewVideoSource))
        {
            var source = _viewModel.PreviewVideoSource;
            // Releasing increments the generation, so any earlier deferred load or autoplay for
            // the old source will see a mismatch and quit.
            ReleaseMainVideoPreview();
            // Captured after the release, so only a later release or source change invalidates
            // this load.
            var openGeneration = _videoOpenGeneration;
            VideoPosterImage.Visibility = Visibility.Visible;
            VideoPlaybackFallbackPanel.Visibility = Visibility.Collapsed;
            if (source == null)
            {
                return;
            }

            // The new source is set at Render priority, after pending layout work, rather than
            // inside the property change notification itself.
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(delegate
            {
                // Skip the load if the user left the video workspace, another release happened, or
                // the source changed again before this callback ran.
                if (!_viewModel.IsVideoWorkspace
                    || openGeneration != _videoOpenGeneration
                    || !Equals(_viewModel.PreviewVideoSource, source))
                {
                    return;
                }

                VideoPreviewElement.Source = source;
                VideoPreviewElement.Volume = _isVideoMuted ? 0d : _lastVideoVolume;
                VideoPreviewElement.Position = TimeSpan.Zero;
                VideoPreviewElement.Play();
            }));
        }
    }

    /// <summary>
    /// 切换视频预览播放状态。
    /// </summary>
    private void VideoPlayPauseClick(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // The timer is started and stopped together with the player, so the slider only polls
            // while playback is active.
            if (_isVideoPlaying)
            {
                VideoPreviewElement.Pause();
                _videoPositionTimer.Stop();
                SetVideoPlayingState(false);
            }
            else
            {
                VideoPreviewElement.Play();
                _videoPlaybackStartedUtc = DateTime.UtcNow;
                _videoPositionTimer.Start();
                SetVideoPlayingState(true);
            }
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("视频播放失败：" + exception.Message);
        }
    }

    /// <summary>
    /// 切换静音状态；取消静音且音量滑块为 0 时恢复上一次非零音量。
    /// </summary>
    private void VideoMuteClick(object sender, RoutedEventArgs eventArgs)
    {
        _isVideoMuted = !_isVideoMuted;
        // Unmuting with the slider at zero moves the slider back to the last volume; the slider's
        // change handler then clears the muted flag again.
        if (!_isVideoMuted && VideoVolumeSlider.Value <= 0.001)
        {
            VideoVolumeSlider.Value = _lastVideoVolume;
        }

        // Muting sets the player volume to zero but leaves the last volume value untouched, so
        // unmuting restores it.
        VideoPreviewElement.Volume = _isVideoMuted ? 0d : _lastVideoVolume;
        VideoMuteButton.Content = _isVideoMuted ? "🔇" : "🔊";
        VideoMuteButton.ToolTip = _isVideoMuted ? "恢复音量" : "静音";
    }

    /// <summary>
    /// 调节视频预览音量；拖回 0 时视为静音并保留上一次非零音量。
    /// </summary>
    private void VideoVolumeValueChanged(object sender, RoutedPropertyChangedEventArgs<double> eventArgs)
    {
        // Values at or below 0.001 count as mute; for example dragging to 0.0005 mutes but keeps
        // the last volume, say 0.8, for later.
        if (eventArgs.NewValue <= 0.001)
        {
            _isVideoMuted = true;
            VideoMuteButton.Content = "🔇";
            VideoMuteButton.ToolTip = "恢复音量";
            if (VideoPreviewElement is not null)
            {
                VideoPreviewElement.Volume = 0d;
            }

            return;
        }

        // Only volumes above the threshold are remembered, so the last volume is never zero.
        _lastVideoVolume = eventArgs.NewValue;
        _isVideoMuted = false;
        VideoMuteButton.Content = "🔊";
        VideoMuteButton.ToolTip = "静音";
        if (VideoPreviewElement is not null)
        {
            VideoPreviewElement.Volume = _lastVideoVolume;
        }
    }

    /// <summary>
    /// MediaElement 打开媒体后初始化总时长，并在后台优先级下从头自动播放。
    /// </summary>
    private void VideoPreviewMediaOpened(object sender, RoutedEventArgs eventArgs)
    {
        VideoPreviewElement.Volume = _isVideoMuted ? 0d : _lastVideoVolume;
        // The slider range is the clip length in seconds; a media item with no known duration gets
        // a maximum of 0.
        VideoPositionSlider.Maximum = VideoPreviewElement.NaturalDuration.HasTimeSpan
            ? VideoPreviewElement.NaturalDuration.TimeSpan.TotalSeconds
            : 0d;
        var source = _viewModel.PreviewVideoSource;
        var openGeneration = _videoOpenGeneration;
        VideoPlaybackFallbackPanel.Visibility = Visibility.Collapsed;
        // Autoplay is deferred to Background priority, after higher-priority dispatcher work, and
        // the same generation and source checks as the load path decide whether it still applies.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
        {
            // The source is read when the media opens; if it was null or has changed since then,
            // this autoplay is discarded.
            if (!_viewModel.IsVideoWorkspace
                || openGeneration != _videoOpenGeneration
                || source == null
                || !Equals(_viewModel.PreviewVideoSource, source))
            {
                return;
            }

            VideoPreviewElement.Position = TimeSpan.Zero;
            VideoPreviewElement.Play();
            _videoPlaybackStartedUtc = DateTime.UtcNow;
            _videoPositionTimer.Start();
            VideoPosterImage.Visibility = Visibility.Collapsed;
            SetVideoPlayingState(true);
            _viewModel.ReportAdjustment("视频已载入并自动播放。");
        }));
    }

    /// <summary>
    /// 用默认浏览器打开火山方舟费用中心；具体价格和账单以控制台为准。
    /// </summary>
    private void OpenArkBillingClick(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Shell execution hands the address to the system's default handler, which is the
            // default browser for a web page.
            Process.Start(new ProcessStartInfo("https://console.volcengine.com/ark/region:cn-beijing/overview")
            {
                UseShellExecute = true
            });
            _viewModel.ReportAdjustment("已打开火山方舟控制台，请以控制台价格和账单为准。");
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("无法打开火山方舟控制台：" + exception.Message);
        }
    }

    /// <summary>
    /// 播放结束时：刚开始播放就结束的异常回调会重新播放；勾选循环时从头播放，否则停止并复位进度。
    /// </summary>
    private void VideoPreviewMediaEnded(object sender, RoutedEventArgs eventArgs)
    {
        // An end event within 2 seconds of Play for a clip longer than 1 second is treated as
        // spurious and restarts playback; for example a 10-second clip that reports its end 0.5
        // seconds after starting plays again.
        if (_isVideoPlaying
            && VideoPreviewElement.NaturalDuration.HasTimeSpan
            && VideoPreviewElement.NaturalDuration.TimeSpan > TimeSpan.FromSeconds(1)
            && DateTime.UtcNow - _videoPlaybackStartedUtc < TimeSpan.FromSeconds(2))
        {
            VideoPreviewElement.Position = TimeSpan.Zero;
            VideoPreviewElement.Play();
            _videoPlaybackStartedUtc = DateTime.UtcNow;
            return;
        }

        // Looping restarts from zero and resets the start time, so the early-end check measures
        // from this restart.
        if (VideoLoopCheckBox.IsChecked == true)
        {
            VideoPreviewElement.Position = TimeSpan.Zero;
            VideoPreviewElement.Play();
            _videoPlaybackStartedUtc = DateTime.UtcNow;
            return;
        }

        // Without looping, the player stops and the slider returns to 0, leaving the play button
        // ready to start over.
        _videoPositionTimer.Stop();
        VideoPositionSlider.Value = 0d;
        VideoPreviewElement.Stop();
        SetVideoPlayingState(false);
    }

    /// <summary>
    /// MediaElement 无法解码时显示封面与系统播放器兜底面板。
    /// </summary>
    private void VideoPreviewMediaFailed(object sender, ExceptionRoutedEventArgs eventArgs)
    {
        // The failed player is fully released; the poster image and the fallback panel offering
        // the system player are shown instead.
        _videoPositionTimer.Stop();
        ReleaseMainVideoPreview();
        VideoPosterImage.Visibility = Visibility.Visible;
        VideoPlaybackFallbackPanel.Visibility = Visibility.Visible;
        SetVideoPlayingState(false);
        _viewModel.ReportInputError("Windows 内嵌播放器无法解码该视频，可使用系统播放器打开。" +
            (eventArgs.ErrorException == null ? string.Empty : " " + eventArgs.ErrorException.Message));
    }

    /// <summary>
    /// 使用系统默认播放器打开当前视频结果文件。
    /// </summary>
    private void OpenVideoInSystemPlayerClick(object sender, RoutedEventArgs eventArgs)
    {
        var path = _viewModel.CurrentResultPath;
        // Requires a path, a selected video task and an existing file, so an image result or a
        // deleted file is rejected with a message.
        if (string.IsNullOrWhiteSpace(path)
            || _viewModel.SelectedTask?.IsVideo != true
            || !File.Exists(path))
        {
            _viewModel.ReportInputError("当前没有可使用系统播放器打开的视频文件。");
            return;
        }

        try
        {
            // The embedded player is released first and the fallback view is shown, so the window
            // does not keep the file open or keep playing it.
            ReleaseMainVideoPreview();
            VideoPosterImage.Visibility = Visibility.Visible;
            VideoPlaybackFallbackPanel.Visibility = Visibility.Visible;
            var startInfo = new ProcessStartInfo(Path.GetFullPath(path))
            {
                UseShellExecute = true
            };
            Process.Start(startInfo);
            _viewModel.ReportAdjustment("已交给系统默认播放器打开；关闭外部播放器后文件句柄将由其释放。");
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("无法使用系统播放器打开视频：" + exception.Message);
        }
    }

    /// <summary>
    /// 清除当前视频工作区的参考视频素材。
    /// </summary>
    private void ClearReferenceVideoClick(object sender, RoutedEventArgs eventArgs)
    {
        _viewModel.ClearReferenceVideo();
    }

    /// <summary>
    /// 使用 250ms UI 定时器刷新进度，避免 MediaElement.Position 绑定逐帧触发属性通知。
    /// </summary>
    private void VideoPositionTimerTick(object? sender, EventArgs eventArgs)
    {
        // While the user holds the slider, the timer leaves it alone so it does not jump back
        // under the cursor.
        if (!_isSeekingVideo && VideoPreviewElement.NaturalDuration.HasTimeSpan)
        {
            VideoPositionSlider.Value = VideoPreviewElement.Position.TotalSeconds;
        }
    }

    private void VideoPositionMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        _isSeekingVideo = true;
    }

    private void VideoPositionMouseUp(object sender, MouseButtonEventArgs eventArgs)
    {
        // The final seek is taken from the slider on mouse up, in case the last value change came
        // before the flag was cleared.
        _isSeekingVideo = false;
        VideoPreviewElement.Position = TimeSpan.FromSeconds(VideoPositionSlider.Value);
    }

    /// <summary>
    /// 用户拖动时实时定位；程序回读播放位置时跳过，避免循环 seek。
    /// </summary>
    private void VideoPositionValueChanged(object sender, RoutedPropertyChangedEventArgs<double> eventArgs)
    {
        // Programmatic updates from the timer happen while the seeking flag is false, so they
        // never feed back into a seek.
        if (_isSeekingVideo && VideoPreviewElement is not null)
        {
            VideoPreviewElement.Position = TimeSpan.FromSeconds(eventArgs.NewValue);
        }
    }

    /// <summary>
    /// 统一更新播放与暂停两个状态，图标和提示文本都跟随实际播放状态。
    /// </summary>
    private void SetVideoPlayingState(bool isPlaying)
    {
        _isVideoPlaying = isPlaying;
        // Guards against the named button not existing yet when this runs; the playing flag is
        // recorded either way.
        if (VideoPlayPauseButton is null)
        {
            return;
        }

        VideoPlayPauseButton.Content = isPlaying ? "⏸" : "▶";
        VideoPlayPauseButton.ToolTip = isPlaying ? "暂停" : "播放";
    }

    /// <summary>
    /// 把当前 WPF MediaElement 视频表面写成单个 PNG，再直接作为图片编辑输入载入。
    /// 文件名仅使用进程编号。
    /// </summary>
    private void ExtractVideoFrameClick(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Captures at the element's laid-out size, rounded and at least 1 pixel; for example
            // 639.6 by 359.5 becomes 640 by 360.
            var width = Math.Max(1, (int)Math.Round(VideoPreviewElement.ActualWidth));
            var height = Math.Max(1, (int)Math.Round(VideoPreviewElement.ActualHeight));
            // At 96 DPI, one device-independent unit equals one pixel, so the bitmap size matches
            // the numbers above.
            var renderTarget = new RenderTargetBitmap(
                width,
                height,
                96d,
                96d,
                PixelFormats.Pbgra32);
            renderTarget.Render(VideoPreviewElement);
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var directory = Path.Combine(root, "PriviRo", "AiRender", "Cache", "Captures");
            Directory.CreateDirectory(directory);
            // The name depends only on the process ID, and FileMode.Create overwrites, so each
            // extraction replaces the previous one from the same process.
            var path = Path.Combine(directory, string.Format(
                CultureInfo.InvariantCulture,
                "video-frame-current-{0}.png",
                Process.GetCurrentProcess().Id));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTarget));
            // The stream is closed before the view model gets the path, so the file is complete
            // when it is loaded.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }

            _viewModel.UseExtractedVideoFrame(path);
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("提取视频帧失败：" + exception.Message);
        }
    }

    private void ReleaseVideoPreview()
    {
        ReleaseMainVideoPreview();
    }

    private void ReleaseMainVideoPreview()
    {
        // Every release bumps the generation, which makes all pending deferred loads and autoplays
        // for the old source give up.
        _videoOpenGeneration++;
        _videoPositionTimer?.Stop();
        SetVideoPlayingState(false);
        // Guards against the named element not existing yet; the timer and the playing state are
        // reset before this check either way.
        if (VideoPreviewElement is null)
        {
            return;
        }

        try
        {
            VideoPreviewElement.Stop();
            VideoPreviewElement.Close();
            VideoPreviewElement.Source = null;
        }
        catch
        {
        }
    }

    /// <summary>
    /// 把参数选项列表上的滚轮交给图片参数面板的滚动容器处理。
    /// </summary>
    private void ParameterChoicePreviewMouseWheel(object sender, MouseWheelEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        // Subtracting the wheel delta scrolls down on a negative delta and is clamped at the top;
        // for example offset 50 with delta 120 gives 0 rather than -70.
        ParameterScrollViewer.ScrollToVerticalOffset(Math.Max(0d,
            ParameterScrollViewer.VerticalOffset - eventArgs.Delta));
    }

    /// <summary>
    /// 把视频参数选项列表上的滚轮交给视频参数面板的滚动容器处理。
    /// </summary>
    private void VideoParameterChoicePreviewMouseWheel(object sender, MouseWheelEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        VideoParameterScrollViewer.ScrollToVerticalOffset(Math.Max(0d,
            VideoParameterScrollViewer.VerticalOffset - eventArgs.Delta));
    }

    /// <summary>
    /// 折叠或展开工具导航下方的完整任务队列，避免队列和参数列争抢可用宽度。
    /// </summary>
    private void ToggleTaskQueueClick(object sender, RoutedEventArgs eventArgs)
    {
        _isTaskQueueCollapsed = !_isTaskQueueCollapsed;
        // Collapsed, the queue column keeps 24 units, enough for the button that expands it again;
        // expanded it is 170.
        TaskQueueColumn.Width = new GridLength(_isTaskQueueCollapsed ? 24 : 170);
        TaskQueueContent.Visibility = _isTaskQueueCollapsed ? Visibility.Collapsed : Visibility.Visible;
        TaskQueueCollapsedButton.Visibility = _isTaskQueueCollapsed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 生成数量被自动修正时向用户显示修正提示。
    /// </summary>
    private void GenerationCountValueCorrected(object? sender, IntegerValueCorrectedEventArgs eventArgs)
    {
        _viewModel.ReportAdjustment(eventArgs.Message);
    }

    /// <summary>
    /// 让用户用系统文件对话框把当前预览中的真实结果另存为项目文件之外的文件。
    /// </summary>
    private void SaveCurrentResultClick(object sender, RoutedEventArgs eventArgs)
    {
        var currentResultPath = _viewModel.CurrentResultPath;
        if (string.IsNullOrWhiteSpace(currentResultPath))
        {
            return;
        }

        // The extension is lowercased so ".JPG" and ".jpg" both reach the same filter; any
        // extension other than mp4, png or webp falls through to the JPEG filter.
        var extension = Path.GetExtension(currentResultPath).ToLowerInvariant();
        var saveFileDialog = new SaveFileDialog
        {
            Title = "另存 AI 渲染结果",
            FileName = "AiRender-" + _viewModel.SelectedTask?.ShortId + "-" + Path.GetFileName(currentResultPath),
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true,
            Filter = extension == ".mp4" ? "MP4 视频|*.mp4"
                : extension == ".png" ? "PNG 图片|*.png"
                : extension == ".webp" ? "WebP 图片|*.webp"
                : "JPEG 图片|*.jpg;*.jpeg"
        };
        // A cancelled or closed dialog returns false or null, and nothing is saved.
        if (saveFileDialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _viewModel.SaveCurrentResultAs(saveFileDialog.FileName);
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("另存结果失败：" + exception.Message);
        }
    }

    /// <summary>
    /// 使用当前任务卡自身的数据专属菜单命令删除任务；菜单项只命中并选择实际右键的任务卡。
    /// </summary>
    private async void DeleteTaskClick(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is not FrameworkElement { DataContext: TaskCardViewModel task })
        {
            return;
        }

        // The default button is No, so pressing Enter does not delete; only an explicit Yes
        // continues.
        if (MessageBox.Show(
                this,
                "确定永久删除任务 " + task.ShortId + " 吗？\n\n任务目录内的输入图、输出图和记录将一并删除；另存到其他位置的文件不会删除。",
                "删除 AiRender 任务",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _viewModel.DeleteTaskAsync(task);
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("删除任务失败：" + exception.Message);
        }
    }

    /// <summary>
    /// 选择基础图片文件，支持 PNG、JPG、JPEG 和 WebP。
    /// </summary>
    private void UploadBaseImageClick(object sender, RoutedEventArgs eventArgs)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "选择基础图片",
            Filter = "支持的图片|*.png;*.jpg;*.jpeg;*.webp|PNG|*.png|JPEG|*.jpg;*.jpeg|WebP|*.webp",
            Multiselect = false,
            CheckFileExists = true
        };

        if (openFileDialog.ShowDialog(this) == true)
        {
            TryLoadBaseImage(openFileDialog.FileName);
        }
    }

    /// <summary>
    /// 允许将单个基础图片文件拖入上传框。
    /// </summary>
    private void BaseImageDragOver(object sender, DragEventArgs eventArgs)
    {
        eventArgs.Effects = eventArgs.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        eventArgs.Handled = true;
    }

    /// <summary>
    /// 处理拖入的基础图片。多文件拖入时仅使用列表中的第一个文件。
    /// </summary>
    private void BaseImageDrop(object sender, DragEventArgs eventArgs)
    {
        // Only the first path is used; other data formats and empty drop lists are ignored.
        if (eventArgs.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            TryLoadBaseImage(files[0]);
        }
    }

    /// <summary>
    /// 点击基础图片上传框后授予焦点，以便直接使用 Ctrl+V 粘贴。
    /// </summary>
    private void BaseImageDropZoneMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (sender is UIElement dropZone)
        {
            dropZone.Focus();
        }
    }

    /// <summary>
    /// 支持 Ctrl+V 粘贴剪贴板图片或文件到基础图片上传框。
    /// </summary>
    private void BaseImagePasteKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Only Ctrl+V is handled; every other key passes through unmarked.
        if (eventArgs.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        eventArgs.Handled = true;
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                // A copied file list takes priority over bitmap data, and only its first entry is
                // loaded.
                var firstFile = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(firstFile))
                {
                    TryLoadBaseImage(firstFile);
                }

                return;
            }

            if (!Clipboard.ContainsImage())
            {
                _viewModel.ReportInputError("剪贴板中没有可用图片。");
                return;
            }

            var source = Clipboard.GetImage();
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var imports = Path.Combine(root, "PriviRo", "AiRender", "Cache", "Imports");
            Directory.CreateDirectory(imports);
            // The UTC timestamp plus a GUID gives each pasted image its own file, so CreateNew
            // will not hit an existing name.
            var path = Path.Combine(imports, string.Format(
                CultureInfo.InvariantCulture,
                "clipboard-{0:yyyyMMdd-HHmmss}-{1:N}.png",
                DateTime.UtcNow,
                Guid.NewGuid()));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // CreateNew throws if the file exists instead of overwriting; the error would be
            // caught below and shown to the user.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }

            TryLoadBaseImage(path);
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("粘贴基础图片失败：" + exception.Message);
        }
    }

    /// <summary>
    /// 尝试加载基础图片，并向用户显示明确的上传失败原因。
    /// </summary>
    private void TryLoadBaseImage(string path)
    {
        try
        {
            _viewModel.LoadBaseImage(path);
            // Focus returns to the drop zone so another Ctrl+V works without clicking it again.
            BaseImageDropZone.Focus();
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("载入基础图片失败：" + exception.Message);
        }
    }

    /// <summary>
    /// 选择一个或多个参考图图片文件。
    /// </summary>
    private void UploadReferenceImagesClick(object sender, RoutedEventArgs eventArgs)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "选择参考图",
            Filter = "支持的图片|*.png;*.jpg;*.jpeg;*.webp|PNG|*.png|JPEG|*.jpg;*.jpeg|WebP|*.webp",
            Multiselect = true,
            CheckFileExists = true
        };

        if (openFileDialog.ShowDialog(this) == true)
        {
            TryAddReferenceImages(openFileDialog.FileNames);
        }
    }

    /// <summary>
    /// 允许将一个或多个图片文件拖入参考图上传框。
    /// </summary>
    private void ReferenceImageDragOver(object sender, DragEventArgs eventArgs)
    {
        eventArgs.Effects = eventArgs.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        eventArgs.Handled = true;
    }

    /// <summary>
    /// 处理拖入的一个或多个参考文件。
    /// </summary>
    private void ReferenceImageDrop(object sender, DragEventArgs eventArgs)
    {
        if (eventArgs.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            TryAddReferenceImages(files);
        }
    }

    /// <summary>
    /// 参考图上传框获得焦点后才支持 Ctrl+V，点击明确的上传区域时自动授予焦点。
    /// </summary>
    private void ReferenceImageDropZoneMouseDown(object sender, MouseButtonEventArgs eventArgs)
    {
        _ = ReferenceImageDropZone.Focus();
    }

    /// <summary>
    /// 支持 Ctrl+V 粘贴剪贴板图片或文件到参考图上传框。
    /// </summary>
    private void ReferenceImagePasteKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        eventArgs.Handled = true;
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                // Unlike the base image paste, every file in a copied file list is passed on as a
                // reference.
                TryAddReferenceImages(Clipboard.GetFileDropList().Cast<string>());
                return;
            }

            if (!Clipboard.ContainsImage())
            {
                _viewModel.ReportInputError("剪贴板中没有可用图片。");
                return;
            }

            var source = Clipboard.GetImage();
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var imports = Path.Combine(root, "PriviRo", "AiRender", "Cache", "Imports");
            Directory.CreateDirectory(imports);
            var path = Path.Combine(imports, string.Format(
                CultureInfo.InvariantCulture,
                "reference-{0:yyyyMMdd-HHmmss}-{1:N}.png",
                DateTime.UtcNow,
                Guid.NewGuid()));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }

            TryAddReferenceImages(new[] { path });
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("粘贴参考图失败：" + exception.Message);
        }
    }

    /// <summary>
    /// 按图片 ID 从工作区移除一个参考图。
    /// </summary>
    private void RemoveReferenceImageClick(object sender, RoutedEventArgs eventArgs)
    {
        // The image ID comes from the button's Tag; a missing or non-string Tag does nothing.
        if (sender is FrameworkElement { Tag: string imageId })
        {
            _viewModel.RemoveReferenceImage(imageId);
        }
    }

    /// <summary>
    /// 加载一个或多个参考图，并向用户显示明确的失败原因。
    /// </summary>
    private void TryAddReferenceImages(System.Collections.Generic.IEnumerable<string> paths)
    {
        try
        {
            // The whole set of paths goes to the view model in one call; any exception it throws
            // is shown as a load failure.
            _viewModel.AddReferenceImages(paths);
            _ = ReferenceImageDropZone.Focus();
        }
        catch (Exception exception)
        {
            _viewModel.ReportInputError("载入参考图失败：" + exception.Message);
        }
    }
}
