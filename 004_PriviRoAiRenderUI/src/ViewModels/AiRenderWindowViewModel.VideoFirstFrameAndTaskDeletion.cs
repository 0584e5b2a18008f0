/*
 * Part of the render window's view model. It captures the current viewport as the first frame for
 * a Seedance video task, deletes cached captures older than two days, and deletes finished tasks
 * while keeping a neighbouring task selected. Status text reports each outcome, and
 * ConfigureAwait(true) brings each continuation back to the calling context before UI-bound
 * properties are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PriviRo.AiRender.Core.Abstractions;
using PriviRo.AiRender.Core.Capabilities;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.UI.Controls;
using PriviRo.AiRender.UI.Services;

namespace PriviRo.AiRender.UI.ViewModels
{
    public sealed partial class AiRenderWindowViewModel : ViewModelBase
    {
        private async Task CaptureVideoFirstFrameAsync()
        {
            try
            {
                StatusMessage = "正在捕获 Seedance 首帧…";
                // The capture size comes from the selected video resolution and aspect ratio, so
                // the first frame matches the requested video dimensions.
                PixelSize size = VideoOutputSizeResolver.Resolve(SelectedVideoResolution, SelectedVideoAspectRatio);
                ViewportCapturePackage package = await _captureService.CaptureAsync(
                    new CaptureRequest
                    {
                        PixelSize = size, DrawGrid = false, DrawAxes = false, DrawGridAxes = false,
                        TransparentBackground = false, ScaleScreenItems = true
                    },
                    CancellationToken.None).ConfigureAwait(true);
                // Stores the capture as the base image, flags it as coming from the viewport, and
                // keeps the package's actual pixel size.
                _baseImagePath = package.ColorImagePath;
                _baseImageFromViewport = true;
                _inputPixelSize = package.PixelSize;
                // Clears any video preview so the captured frame is shown instead.
                PreviewVideoSource = null;
                PreviewImage = LoadImage(package.ColorImagePath);
                CaptureDetails = $"视频首帧：{package.PixelSize} · {package.Camera.ViewName}";
                BaseImageDescription = $"Rhino 视频首帧 · {package.PixelSize}";
                StatusMessage = "首帧捕获成功，可以提交 Seedance 视频任务。";
                RefreshCommandStates();
            }
            catch (Exception exception)
            {
                // Failures are not rethrown; they appear only as status text in the error brush.
                StatusMessage = "首帧捕获失败：" + exception.Message;
                StatusForeground = ErrorStatusBrush;
            }
        }

        private async Task ClearCacheAsync()
        {
            try
            {
                // The cutoff is two days before the current UTC time.
                await _captureService.DeleteCacheOlderThanAsync(
                    DateTimeOffset.UtcNow.AddDays(-2),
                    CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                // Cache cleanup must never block interactive usage.
            }
        }

        public async Task DeleteTaskAsync(TaskCardViewModel task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            if (!task.CanDelete)
            {
                throw new InvalidOperationException("只能删除已完成、失败或已取消的任务。");
            }
            // Selection is checked before removal, because removal changes what is selected.
            bool wasSelected = ReferenceEquals(SelectedTask, task);
            if (wasSelected)
            {
                PreviewImage = null;
            }
            // Local files are deleted first; if this throws, the card stays in Tasks, though a
            // selected card's preview is already cleared.
            await _taskCoordinator.DeleteTaskAsync(
                task.TaskId,
                task.CreatedAtUtc,
                CancellationToken.None).ConfigureAwait(true);
            int removedIndex = Tasks.IndexOf(task);
            Tasks.Remove(task);
            if (wasSelected)
            {
                // Selects the card now at the removed index, clamped to the end: removing index 2
                // of 3 leaves 2 cards, so Min(2, 1) selects index 1.
                SelectedTask = Tasks.Count == 0
                    ? null
                    : Tasks[Math.Max(0, Math.Min(removedIndex, Tasks.Count - 1))];
            }
            StatusMessage = "任务 " + task.ShortId + " 及其受控本地文件已删除；另存文件不受影响。";
            StatusForeground = NormalStatusBrush;
        }
    }
}
