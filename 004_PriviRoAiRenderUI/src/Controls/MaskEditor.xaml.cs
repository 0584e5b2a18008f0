/*
 * Lets the user mark a selection over a displayed image and writes it out as PNG files. Setting
 * Source sizes a low-resolution byte mask, at most 1024 cells on the long side, plus a scratch
 * copy of the same size. The mouse handlers map control coordinates into that mask through TryMap.
 * Brush and eraser write straight into the mask, while rectangle and lasso draw into the scratch
 * copy until the button is released. Changes are redrawn through RefreshOverlay and announced
 * through MaskChanged. Export scales the mask up to the source's pixel size by nearest neighbour,
 * and can also produce a red-tinted guide image and a 0–1000 bounding box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriviRo.AiRender.Core;

namespace PriviRo.AiRender.UI.Controls
{
    public partial class MaskEditor : UserControl
    {
        /// <summary>
        /// Any change of Source rebuilds the mask, so the current selection is discarded whenever
        /// an image is assigned.
        /// </summary>
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(MaskEditor), new PropertyMetadata(null, OnSourceChanged));
        /// <summary>
        /// Turning editing off cancels an unfinished gesture. The flag also decides whether the
        /// overlay is shown and whether the input surface receives hits.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(MaskEditor), new PropertyMetadata(false, OnIsEditingChanged));
        /// <summary>
        /// Working selection, stored row by row as _maskWidth × _maskHeight bytes. A cell is 0 when
        /// unselected and 255 when selected; every writer in this class stores only those two
        /// values.
        /// </summary>
        private byte[] _mask = System.Array.Empty<byte>();
        /// <summary>
        /// Scratch buffer with the same length as _mask. Previews copy _mask into it and draw the
        /// pending shape on top, so the real selection is untouched until mouse up.
        /// </summary>
        private byte[] _previewMask = System.Array.Empty<byte>();
        private int _maskWidth;
        private int _maskHeight;
        /// <summary>
        /// Pixel size of the source bitmap. It is zero when no bitmap is set, and the export and
        /// mapping methods use that as their "no image" check.
        /// </summary>
        private int _sourceWidth;
        private int _sourceHeight;
        private BitmapSource? _sourceBitmap;
        /// <summary>
        /// Start of the current drag in mask coordinates. A non-null value is what the move, up,
        /// capture and key handlers treat as a gesture in progress.
        /// </summary>
        private Point? _start;
        /// <summary>
        /// Last mapped pointer position. Brush strokes use it as the segment start, and the lasso
        /// uses it for its sampling distance.
        /// </summary>
        private Point? _last;
        /// <summary>
        /// Lasso vertices in mask coordinates, collected during one drag.
        /// </summary>
        private readonly List<Point> _lasso = new();
        private bool _selectionVisible = true;

        public MaskEditor()
        {
            InitializeComponent();
            // Applies the default non-editing state, so the overlay starts collapsed and the input
            // surface ignores hits.
            UpdateOverlayVisibility();
        }

        public ImageSource? Source
        {
            get => (ImageSource?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        }

        public MaskDrawingTool Tool { get; set; } = MaskDrawingTool.Rectangle;
        /// <summary>
        /// Scans the whole mask on each call. An empty mask, as when no source is set, yields
        /// false, and the export methods rely on that.
        /// </summary>
        public bool HasMask => _mask.Any(value => value > 0);
        /// <summary>
        /// Raised after a source change, clear, invert, mouse up, and cancelled brush or eraser
        /// gestures; it is not raised during a drag.
        /// </summary>
        public event EventHandler? MaskChanged;

        public void ClearMask()
        {
            // Cancelling first keeps a pending rectangle or lasso from being committed on top of
            // the cleared mask.
            CancelGesture();
            System.Array.Clear(_mask, 0, _mask.Length);
            RefreshOverlay();
            MaskChanged?.Invoke(this, EventArgs.Empty);
        }

        public void InvertMask()
        {
            for (var index = 0; index < _mask.Length; index++)
            {
                // Any non-zero cell becomes 0 and 0 becomes 255, so the result keeps the two
                // values the rest of the code expects. With no source the loop does nothing, but
                // the event still fires.
                _mask[index] = _mask[index] == 0 ? (byte)255 : (byte)0;
            }

            RefreshOverlay();
            MaskChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetSelectionVisible(bool visible)
        {
            _selectionVisible = visible;
            UpdateOverlayVisibility();
        }

        public string ExportMask()
        {
            // 导出时按比例放大为 PNG 文件；_mask 保持低分辨率以降低鼠标移动成本。
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "AiRender", "Cache", "Masks");
            // The default location sits under the per-user local application data folder.
            return ExportMask(directory);
        }

        public string ExportMask(string directory)
        {
            // Requires a loaded image and at least one selected cell; otherwise it throws instead
            // of writing an empty mask.
            if (!HasMask || _sourceWidth <= 0 || _sourceHeight <= 0)
            {
                throw new InvalidOperationException("请先创建局部修改选区。");
            }

            var scaled = new byte[_sourceWidth * _sourceHeight];
            for (var y = 0; y < _sourceHeight; y++)
            {
                // Picks the nearest row. For a source height of 3000 and a mask height of 768, y =
                // 2999 gives 2999*768/3000 = 767. The Min guard keeps the index inside the mask.
                var sourceY = System.Math.Min(_maskHeight - 1, y * _maskHeight / _sourceHeight);
                for (var x = 0; x < _sourceWidth; x++)
                {
                    var sourceX = System.Math.Min(_maskWidth - 1, x * _maskWidth / _sourceWidth);
                    scaled[y * _sourceWidth + x] = _mask[sourceY * _maskWidth + sourceX];
                }
            }

            // One grayscale byte per pixel, so 255 cells come out white and 0 cells black; the
            // stride equals the width.
            var bitmap = BitmapSource.Create(_sourceWidth, _sourceHeight, 96, 96, PixelFormats.Gray8, null, scaled, _sourceWidth);
            Directory.CreateDirectory(directory);
            // A UTC timestamp plus a GUID keeps names distinct. CreateNew makes the write throw
            // rather than overwrite if the file already exists.
            var filePath = Path.Combine(directory, $"mask-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
            return filePath;
        }

        // 除黑白 Mask 外，额外生成叠加红色引导线的原图区域引导图。
        public MaskExportPackage ExportPackage()
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "AiRender", "Cache", "Masks");
            return ExportPackage(directory);
        }

        /// <summary>
        /// Both files share one id so the mask and the guide can be paired. The bounds text is
        /// computed from the low-resolution mask.
        /// </summary>
        public MaskExportPackage ExportPackage(string directory)
        {
            // Also needs the bitmap itself, because the guide is built from its pixels.
            if (!HasMask || _sourceBitmap is null || _sourceWidth <= 0 || _sourceHeight <= 0)
            {
                throw new InvalidOperationException("请先创建局部修改选区。");
            }

            Directory.CreateDirectory(directory);
            var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
            var maskPath = Path.Combine(directory, $"mask-{id}.png");
            SavePng(CreateFullSizeMask(), maskPath);
            var bounds = GetSelectedBounds();
            var guidePath = Path.Combine(directory, $"region-guide-{id}.png");
            SavePng(CreateRegionGuide(bounds), guidePath);
            return new MaskExportPackage
            {
                MaskPath = maskPath,
                RegionGuidePath = guidePath,
                RegionBounds = FormatNormalizedBounds(bounds)
            };
        }

        private static void OnSourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var editor = (MaskEditor)dependencyObject;
            // Only a BitmapSource is used. Any other ImageSource, or null, resets sizes and
            // buffers as if no image were set.
            if (args.NewValue is BitmapSource source)
            {
                editor._sourceBitmap = source;
                editor._sourceWidth = source.PixelWidth;
                editor._sourceHeight = source.PixelHeight;
                // 画布在 WPF 的 DIP 坐标中使用低分辨率采样；2K/4K 仍通过同一归一化矩形映射。
                var scale = System.Math.Min(1d, 1024d / System.Math.Max(source.PixelWidth, source.PixelHeight));
                // A 4000 × 3000 source gives a scale of 1024/4000 = 0.256, so the mask is 1024 ×
                // 768. Images whose long side is 1024 or less keep their own size, because the
                // scale is capped at 1. Max(1, …) keeps extreme aspect ratios from producing a
                // zero dimension.
                editor._maskWidth = System.Math.Max(1, (int)System.Math.Round(source.PixelWidth * scale));
                editor._maskHeight = System.Math.Max(1, (int)System.Math.Round(source.PixelHeight * scale));
                // Fresh buffers drop the old selection even when the new image has the same size.
                editor._mask = new byte[editor._maskWidth * editor._maskHeight];
                editor._previewMask = new byte[editor._mask.Length];
            }
            else
            {
                editor._sourceBitmap = null;
                editor._maskWidth = editor._maskHeight = editor._sourceWidth = editor._sourceHeight = 0;
                editor._mask = System.Array.Empty<byte>();
                editor._previewMask = System.Array.Empty<byte>();
            }

            // The gesture state refers to the old mask coordinates, so it is dropped before the
            // redraw and the event.
            editor.CancelGesture();
            editor.RefreshOverlay();
            editor.MaskChanged?.Invoke(editor, EventArgs.Empty);
        }

        private BitmapSource CreateFullSizeMask()
        {
            // 导出保留原图尺寸；绘图蒙版仍保持低分辨率 Canvas 坐标以避免鼠标阻塞。
            var scaled = new byte[_sourceWidth * _sourceHeight];
            // This is the same nearest-neighbour upscale as ExportMask, returned as a bitmap for
            // SavePng.
            for (var y = 0; y < _sourceHeight; y++)
            {
                var sourceY = System.Math.Min(_maskHeight - 1, y * _maskHeight / _sourceHeight);
                for (var x = 0; x < _sourceWidth; x++)
                {
                    var sourceX = System.Math.Min(_maskWidth - 1, x * _maskWidth / _sourceWidth);
                    scaled[y * _sourceWidth + x] = _mask[sourceY * _maskWidth + sourceX];
                }
            }

            return BitmapSource.Create(_sourceWidth, _sourceHeight, 96, 96, PixelFormats.Gray8, null, scaled, _sourceWidth);
        }

        private BitmapSource CreateRegionGuide(Int32Rect maskBounds)
        {
            // Converting to Bgra32 gives a fixed 4-byte B, G, R, A layout, which the offsets below
            // index directly.
            var source = _sourceBitmap!.Format == PixelFormats.Bgra32
                ? _sourceBitmap
                : new FormatConvertedBitmap(_sourceBitmap, PixelFormats.Bgra32, null, 0);

            var stride = _sourceWidth * 4;
            var pixels = new byte[stride * _sourceHeight];
            source.CopyPixels(pixels, stride, 0);

            // 当前选区在原图坐标中的外接矩形。
            var left = maskBounds.X * _sourceWidth / _maskWidth;
            // Left and top round down. Right and bottom round the exclusive mask edge up and step
            // back one, so the box covers every source pixel touched by selected cells. For mask X
            // 10, width 20, mask width 1024 and source width 4000, this gives left 39 and right
            // ceil(117.19) − 1 = 117.
            var top = maskBounds.Y * _sourceHeight / _maskHeight;
            var right = System.Math.Min(_sourceWidth - 1, (int)System.Math.Ceiling((maskBounds.X + maskBounds.Width) * (double)_sourceWidth / _maskWidth) - 1);
            var bottom = System.Math.Min(_sourceHeight - 1, (int)System.Math.Ceiling((maskBounds.Y + maskBounds.Height) * (double)_sourceHeight / _maskHeight) - 1);

            for (var y = 0; y < _sourceHeight; y++)
            {
                var maskY = System.Math.Min(_maskHeight - 1, y * _maskHeight / _sourceHeight);
                for (var x = 0; x < _sourceWidth; x++)
                {
                    var maskX = System.Math.Min(_maskWidth - 1, x * _maskWidth / _sourceWidth);
                    // Unselected pixels keep the original image.
                    if (_mask[maskY * _maskWidth + maskX] == 0)
                    {
                        continue;
                    }

                    var offset = y * stride + x * 4;
                    pixels[offset] = (byte)(pixels[offset] * 165 / 255);
                    pixels[offset + 1] = (byte)(pixels[offset + 1] * 165 / 255);
                    // Blends each selected pixel about 65% original with 35% pure red. Blue and
                    // green are scaled by 165/255, and red gets 90 added after the same scaling. A
                    // black pixel becomes red 90, a pure red pixel stays 255, and alpha is left as
                    // it was.
                    pixels[offset + 2] = (byte)((pixels[offset + 2] * 165 + 255 * 90) / 255);
                }
            }

            // Outline width grows with the image: a 3000-pixel short side gives 10, and anything
            // under 900 gets the minimum of 2.
            var thickness = System.Math.Max(2, System.Math.Min(_sourceWidth, _sourceHeight) / 300);
            for (var offset = 0; offset < thickness; offset++)
            {
                // Each pass draws the four sides one pixel further inside the box, so the border
                // grows inward from the selected bounds.
                PaintGuideLine(pixels, stride, left, top + offset, right, top + offset);
                PaintGuideLine(pixels, stride, left, bottom - offset, right, bottom - offset);
                PaintGuideLine(pixels, stride, left + offset, top, left + offset, bottom);
                PaintGuideLine(pixels, stride, right - offset, top, right - offset, bottom);
            }

            return BitmapSource.Create(_sourceWidth, _sourceHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        }

        /// <summary>
        /// Returns the bounding box of non-zero cells in mask coordinates. It is only meaningful
        /// when at least one cell is set, which ExportPackage checks through HasMask.
        /// </summary>
        private Int32Rect GetSelectedBounds()
        {
            var minX = _maskWidth;
            var minY = _maskHeight;
            var maxX = -1;
            var maxY = -1;
            for (var y = 0; y < _maskHeight; y++)
            {
                for (var x = 0; x < _maskWidth; x++)
                {
                    if (_mask[y * _maskWidth + x] == 0)
                    {
                        continue;
                    }
                    minX = System.Math.Min(minX, x);
                    minY = System.Math.Min(minY, y);
                    maxX = System.Math.Max(maxX, x);
                    maxY = System.Math.Max(maxY, y);
                }
            }
            // Width and height include both end cells, hence the +1.
            return new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        private string FormatNormalizedBounds(Int32Rect bounds)
        {
            // For X 10, width 20 and mask width 1024, this gives left 10000/1024 = 9 and right
            // ceil(30000/1024) = 30. The edges round outward like the guide box, and Min caps
            // right and bottom at 1000.
            var left = bounds.X * 1000 / _maskWidth;
            var top = bounds.Y * 1000 / _maskHeight;
            var right = (int)System.Math.Ceiling((bounds.X + bounds.Width) * 1000d / _maskWidth);
            var bottom = (int)System.Math.Ceiling((bounds.Y + bounds.Height) * 1000d / _maskHeight);
            return string.Format("left={0}, top={1}, right={2}, bottom={3}（0～1000 归一化坐标）",
                left, top, System.Math.Min(1000, right), System.Math.Min(1000, bottom));
        }

        /// <summary>
        /// Draws only axis-aligned lines. Equal y values mean a horizontal run; anything else is
        /// drawn as a vertical line at x1, which matches the four calls in CreateRegionGuide.
        /// </summary>
        private void PaintGuideLine(byte[] pixels, int stride, int x1, int y1, int x2, int y2)
        {
            // Clamping keeps the offsets inside the pixel array even when inset edges move past
            // the image border.
            x1 = System.Math.Max(0, System.Math.Min(_sourceWidth - 1, x1));
            x2 = System.Math.Max(0, System.Math.Min(_sourceWidth - 1, x2));
            y1 = System.Math.Max(0, System.Math.Min(_sourceHeight - 1, y1));
            y2 = System.Math.Max(0, System.Math.Min(_sourceHeight - 1, y2));
            if (y1 == y2)
            {
                for (var x = System.Math.Min(x1, x2); x <= System.Math.Max(x1, x2); x++)
                {
                    SetRed(pixels, y1 * stride + x * 4);
                }
                return;
            }

            for (var y = System.Math.Min(y1, y2); y <= System.Math.Max(y1, y2); y++)
            {
                SetRed(pixels, y * stride + x1 * 4);
            }
        }

        /// <summary>
        /// Writes opaque red in B, G, R, A byte order.
        /// </summary>
        private static void SetRed(byte[] pixels, int offset)
        {
            pixels[offset] = 0;
            pixels[offset + 1] = 0;
            pixels[offset + 2] = 255;
            pixels[offset + 3] = 255;
        }

        private static void SavePng(BitmapSource bitmap, string path)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // CreateNew throws if the path already exists rather than overwriting it.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        }

        private static void OnIsEditingChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var editor = (MaskEditor)dependencyObject;
            if (!(bool)args.NewValue)
            {
                editor.CancelGesture();
            }
            // Runs for both transitions, so overlay visibility and hit testing always follow the
            // flag.
            editor.UpdateOverlayVisibility();
        }

        private void UpdateOverlayVisibility()
        {
            // The overlay needs both editing and a visible selection. Input depends only on
            // editing, so a hidden selection can still be drawn on.
            MaskOverlay.Visibility = IsEditing && _selectionVisible ? Visibility.Visible : Visibility.Collapsed;
            InputSurface.IsHitTestVisible = IsEditing;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs eventArgs)
        {
            // Presses with no image, or outside the fitted image rectangle, are ignored and left
            // unhandled for other elements.
            if (!IsEditing || _mask.Length == 0 || !TryMap(eventArgs.GetPosition(InputSurface), out var point))
            {
                return;
            }

            // Start and last both point at the press, so the first move draws its segment from
            // here.
            _start = _last = point;
            _lasso.Clear();
            _lasso.Add(point);
            InputSurface.Focus();
            // Capture keeps move and up events arriving when the pointer leaves the control.
            // Losing it mid-drag is handled by OnLostMouseCapture.
            InputSurface.CaptureMouse();
            if (Tool is MaskDrawingTool.Brush or MaskDrawingTool.Eraser)
            {
                // A press without any movement still paints one disk.
                PaintLine(point, point, Tool == MaskDrawingTool.Brush);
                RefreshOverlay();
            }
            // 只有本次鼠标事件发生在蒙版编辑区时才消费。
            eventArgs.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs eventArgs)
        {
            // Moves only count during a gesture with the left button down. Mapping is clamped, so
            // dragging past the image edge pins the point to the mask border instead of dropping
            // it.
            if (!_start.HasValue || eventArgs.LeftButton != MouseButtonState.Pressed ||
                !TryMap(eventArgs.GetPosition(InputSurface), out var point, true))
            {
                return;
            }

            if (Tool is MaskDrawingTool.Brush or MaskDrawingTool.Eraser)
            {
                var previous = _last ?? point;
                // 画笔使用前一点到当前点的线段，避免快速拖动时留下断点。
                PaintLine(previous, point, Tool == MaskDrawingTool.Brush);
                RefreshOverlay();
            }
            else if (Tool == MaskDrawingTool.Lasso)
            {
                // 套索记录采样点；释放后再栅格化为多边形。
                if (_last is null || System.Math.Abs(point.X - _last.Value.X) + System.Math.Abs(point.Y - _last.Value.Y) >= 1)
                {
                    // A vertex is kept only when it is at least one cell away from the last point,
                    // measured as the summed x and y distance.
                    _lasso.Add(point);
                }
                // The lasso preview is redrawn on every move, even when no vertex was added.
                PreviewLasso();
            }
            else if (Tool == MaskDrawingTool.Rectangle)
            {
                // The rectangle preview is rebuilt from the drag start to the current point on
                // every move.
                PreviewRectangle(_start.Value, point);
            }
            // Updated after every branch; only the brush, eraser and lasso read it.
            _last = point;
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs eventArgs)
        {
            if (!_start.HasValue)
            {
                return;
            }
            // If the release point cannot be mapped, for example because the control has no size,
            // the pending rectangle or lasso is not committed, but the gesture still ends.
            if (TryMap(eventArgs.GetPosition(InputSurface), out var point, true))
            {
                if (Tool == MaskDrawingTool.Rectangle)
                {
                    // The committed rectangle only adds cells; it never clears existing selection.
                    FillRectangle(_start.Value, point);
                }
                else if (Tool == MaskDrawingTool.Lasso)
                {
                    _lasso.Add(point);
                    // The release point becomes the final vertex. FillPolygon commits nothing when
                    // fewer than three points were collected.
                    FillPolygon(_lasso);
                }
            }

            // Clearing _start before releasing capture means the lost-capture handler sees no
            // gesture and does not cancel it.
            EndGesture();
            InputSurface.ReleaseMouseCapture();
            // Redraws from _mask, which also replaces any preview shown during the drag.
            RefreshOverlay();
            MaskChanged?.Invoke(this, EventArgs.Empty);
            eventArgs.Handled = true;
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs eventArgs)
        {
            // Covers capture being taken away while a drag runs: the pending rectangle or lasso is
            // dropped, while brush strokes already written remain.
            if (_start.HasValue)
            {
                CancelGesture();
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs eventArgs)
        {
            if (eventArgs.Key == Key.Escape && _start.HasValue)
            {
                // Cancelling before releasing capture leaves the lost-capture handler nothing to
                // cancel.
                CancelGesture();
                InputSurface.ReleaseMouseCapture();
                eventArgs.Handled = true;
            }
        }

        /// <summary>
        /// Maps a control point into mask coordinates, assuming the image is drawn uniformly scaled
        /// and centred in the control.
        /// </summary>
        private bool TryMap(Point point, out Point mapped, bool clampToImage = false)
        {
            mapped = default;
            // Without an image or a laid-out control there is nothing to map onto.
            if (_sourceWidth <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return false;
            }

            // 命中测试必须使用实际图片矩形。
            var scale = System.Math.Min(ActualWidth / _sourceWidth, ActualHeight / _sourceHeight);
            // A control of 800 × 600 with a 4000 × 2000 source gives scale min(0.2, 0.3) = 0.2.
            // The display rectangle is then 800 × 400, with offsets of 0 horizontally and 100
            // vertically.
            var displayWidth = _sourceWidth * scale;
            var displayHeight = _sourceHeight * scale;
            var offsetX = (ActualWidth - displayWidth) / 2;
            var offsetY = (ActualHeight - displayHeight) / 2;
            // Presses must land on the image. With clampToImage set, the point is instead pulled
            // onto the nearest image edge.
            if (!clampToImage && (point.X < offsetX || point.Y < offsetY || point.X > offsetX + displayWidth || point.Y > offsetY + displayHeight))
            {
                return false;
            }

            // 网格位于图片矩形上方，WPF 鼠标坐标与低分辨率蒙版使用同一比例。
            var relativeX = System.Math.Max(0, System.Math.Min(displayWidth, point.X - offsetX));
            var relativeY = System.Math.Max(0, System.Math.Min(displayHeight, point.Y - offsetY));
            // Continuing the example with a 1024 × 512 mask, the point (400, 300) becomes relative
            // (400, 200) and maps to (512, 256). Results are clamped to the last cell so the right
            // and bottom edges stay in range.
            mapped = new Point(
                System.Math.Max(0, System.Math.Min(_maskWidth - 1, relativeX / displayWidth * _maskWidth)),
                System.Math.Max(0, System.Math.Min(_maskHeight - 1, relativeY / displayHeight * _maskHeight)));
            return true;
        }

        private void FillRectangle(Point first, Point second)
        {
            FillRectangle(_mask, first, second);
        }

        private void FillRectangle(byte[] target, Point first, Point second)
        {
            // Casting truncates, so a drag from (2.7, 3.1) to (5.9, 6.8) fills columns 2 to 5 and
            // rows 3 to 6, both ends included and clipped to the mask.
            var left = System.Math.Max(0, (int)System.Math.Min(first.X, second.X));
            var right = System.Math.Min(_maskWidth - 1, (int)System.Math.Max(first.X, second.X));
            var top = System.Math.Max(0, (int)System.Math.Min(first.Y, second.Y));
            var bottom = System.Math.Min(_maskHeight - 1, (int)System.Math.Max(first.Y, second.Y));
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    target[y * _maskWidth + x] = 255;
                }
            }
        }

        private void PaintLine(Point first, Point second, bool selected)
        {
            // Brush radius scales with mask width: 1024 cells give 12, and narrow masks still get
            // 1.
            PaintLine(_mask, first, second, selected, System.Math.Max(1, _maskWidth / 80));
        }

        private void PaintLine(byte[] target, Point first, Point second, bool selected, int radius)
        {
            // Takes one step per cell along the longer axis, and the loop includes both ends.
            // Neighbouring disks therefore overlap and a fast drag leaves no gaps. A zero-length
            // segment still takes one step and stamps the same point twice.
            var steps = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(System.Math.Abs(second.X - first.X), System.Math.Abs(second.Y - first.Y))));
            for (var step = 0; step <= steps; step++)
            {
                var x = first.X + (second.X - first.X) * step / steps;
                var y = first.Y + (second.Y - first.Y) * step / steps;
                PaintCircle(target, (int)x, (int)y, radius, selected);
            }
        }

        private void PaintCircle(byte[] target, int centerX, int centerY, int radius, bool selected)
        {
            for (var y = System.Math.Max(0, centerY - radius); y <= System.Math.Min(_maskHeight - 1, centerY + radius); y++)
            {
                for (var x = System.Math.Max(0, centerX - radius); x <= System.Math.Min(_maskWidth - 1, centerX + radius); x++)
                {
                    // The squared-distance test gives a filled disk. Cells beyond the mask edge
                    // are excluded by the loop bounds.
                    if ((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) <= radius * radius)
                    {
                        // Brush sets cells to 255 and eraser sets them to 0.
                        target[y * _maskWidth + x] = selected ? (byte)255 : (byte)0;
                    }
                }
            }
        }

        private void FillPolygon(IReadOnlyList<Point> points)
        {
            FillPolygon(_mask, points);
        }

        private void FillPolygon(byte[] target, IReadOnlyList<Point> points)
        {
            // A point or a line has no area to fill.
            if (points.Count < 3)
            {
                return;
            }

            // Scanning only the vertices' bounding box, clipped to the mask, limits the work to
            // where the polygon can lie.
            var minX = System.Math.Max(0, (int)points.Min(p => p.X));
            var maxX = System.Math.Min(_maskWidth - 1, (int)points.Max(p => p.X));
            var minY = System.Math.Max(0, (int)points.Min(p => p.Y));
            var maxY = System.Math.Min(_maskHeight - 1, (int)points.Max(p => p.Y));
            for (var y = minY; y <= maxY; y++)
            {
                for (var x = minX; x <= maxX; x++)
                {
                    var inside = false;
                    var previous = points.Count - 1;
                    for (var current = 0; current < points.Count; current++)
                    {
                        // Even-odd ray test: counts the edges that straddle row y and cross to the
                        // right of x, and an odd count means inside. The straddle check ensures
                        // the two Y values differ, so the division is never by zero. Self-crossing
                        // loops fill by the same parity rule.
                        if (points[current].Y > y != points[previous].Y > y &&
                            x < (points[previous].X - points[current].X) * (y - points[current].Y) / (points[previous].Y - points[current].Y) + points[current].X)
                        {
                            inside = !inside;
                        }
                        previous = current;
                    }
                    if (inside)
                    {
                        // Only adds cells; selection outside the lasso is kept.
                        target[y * _maskWidth + x] = 255;
                    }
                }
            }
        }

        private void PreviewRectangle(Point first, Point second)
        {
            // Starting from a fresh copy on each move discards the previous preview frame and
            // shows the rectangle over the current selection.
            System.Array.Copy(_mask, _previewMask, _mask.Length);
            FillRectangle(_previewMask, first, second);
            RefreshOverlay(_previewMask);
        }

        private void PreviewLasso()
        {
            // 由当前草稿选区派生的临时副本用于即时显示；在鼠标抬起前不会修改真实选区。
            System.Array.Copy(_mask, _previewMask, _mask.Length);
            // The outline is thinner than the brush: 1024 cells give 2.
            var radius = System.Math.Max(1, _maskWidth / 400);
            for (var index = 1; index < _lasso.Count; index++)
            {
                PaintLine(_previewMask, _lasso[index - 1], _lasso[index], true, radius);
            }
            if (_lasso.Count >= 2)
            {
                // The closing segment back to the first vertex previews the shape that mouse up
                // will fill.
                PaintLine(_previewMask, _lasso[_lasso.Count - 1], _lasso[0], true, radius);
            }
            RefreshOverlay(_previewMask);
        }

        private void EndGesture()
        {
            // 释放鼠标后不再累计拖动路径，避免之后移动鼠标继续填充。
            _start = _last = null;
            _lasso.Clear();
        }

        private void CancelGesture()
        {
            // With no gesture there is nothing to undo, so no redraw and no event.
            if (!_start.HasValue)
            {
                return;
            }
            EndGesture();
            // Redrawing from _mask drops any rectangle or lasso preview, since those shapes were
            // never written to the mask.
            RefreshOverlay();
            // Brush and eraser strokes are already in the mask.
            if (Tool is MaskDrawingTool.Brush or MaskDrawingTool.Eraser)
            {
                MaskChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void RefreshOverlay()
        {
            RefreshOverlay(_mask);
        }

        /// <summary>
        /// Builds a Bgra32 tint at mask resolution. Unselected cells become black with alpha 90 to
        /// dim the image, and selected cells become red with alpha 60.
        /// </summary>
        private void RefreshOverlay(byte[] displayedMask)
        {
            if (_maskWidth <= 0 || _maskHeight <= 0)
            {
                // With no image the overlay is cleared.
                MaskOverlay.Source = null;
                return;
            }

            var pixels = new byte[_maskWidth * _maskHeight * 4];
            // Iterates displayedMask, which has the mask's length for both _mask and _previewMask.
            for (var index = 0; index < displayedMask.Length; index++)
            {
                var offset = index * 4;
                if (displayedMask[index] == 0)
                {
                    pixels[offset + 3] = 90;
                    continue;
                }
                pixels[offset + 2] = 255;
                pixels[offset + 3] = 60;
            }

            var bitmap = BitmapSource.Create(_maskWidth, _maskHeight, 96, 96, PixelFormats.Bgra32, null, pixels, _maskWidth * 4);
            bitmap.Freeze();
            MaskOverlay.Source = bitmap;
        }
    }
}
