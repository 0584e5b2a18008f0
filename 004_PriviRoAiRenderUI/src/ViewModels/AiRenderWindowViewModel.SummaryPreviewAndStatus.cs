/*
 * Exposes the bindable summary, preview and status state of the AI render window. Setters that
 * change generation inputs (mask, prompt) re-query GenerateImageCommand's can-execute state.
 * Setting the video source also notifies IsVideoPreviewVisible. Setting a new status message
 * resets its colour to the normal brush, so a different colour must be applied after the message
 * is set.
 */
using PriviRo.AiRender.Core.Capabilities;
using PriviRo.AiRender.UI.Controls;
using System;
using System.Windows.Media;

namespace PriviRo.AiRender.UI.ViewModels
{
    public sealed partial class AiRenderWindowViewModel : ViewModelBase
    {
        public bool IsQuickRender => !IsLocalEdit;

        public bool HasMask
        {
            get => _hasMask;
            private set
            {
                // The command's can-execute state is re-raised only when the mask flag actually
                // changes, so generation is enabled or disabled as a mask appears or disappears.
                if (SetProperty(ref _hasMask, value))
                {
                    GenerateImageCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string GenerateButtonText => IsLocalEdit ? "开始 AI 局部修改" : "开始 AI 渲染";

        public string LocalEditCapabilityMessage
        {
            get
            {
                // Capabilities are resolved from the selected model id on every read, with null
                // passed when no model is selected; this picks between the native-mask text and
                // the red-locator fallback text.
                ImageModelCapabilities capabilities = ImageModelCapabilityResolver.Resolve(SelectedModel?.ModelId);
                return capabilities.SupportsNativeMask
                    ? "当前模型支持原生 Mask，未选区域将尽量保持不变。"
                    : "当前接口没有原生 Mask/坐标参数，将使用同尺寸红色定位图与归一化坐标引导；选区边界仍可能有轻微偏差。";
            }
        }

        public Func<MaskExportPackage>? MaskExporter
        {
            get => _maskExportPackageProvider;
            set => _maskExportPackageProvider = value;
        }

        public string FlowSummaryPrefix
        {
            get
            {
                // Local edit overrides all other modes; otherwise the base image and reference
                // count pick one of four labels. For example, a base image, no depth image and 2
                // references give "参考图引导渲染 · 1 张基础图 · 2 张参考图 · ratio · resolution".
                string modeText = IsLocalEdit
                    ? "局部修改"
                    : string.IsNullOrWhiteSpace(_baseImagePath)
                        ? ReferenceImages.Count == 0 ? "文生图" : "参考图引导生成"
                        : ReferenceImages.Count == 0 ? "图生图" : "参考图引导渲染";

                string baseText = string.IsNullOrWhiteSpace(_baseImagePath) ? string.Empty : " · 1 张基础图";
                string depthText = string.IsNullOrWhiteSpace(_depthImagePath) ? string.Empty : " · 深度辅助";
                string referenceText = ReferenceImages.Count == 0 ? string.Empty : $" · {ReferenceImages.Count} 张参考图";

                return $"{modeText}{baseText}{depthText}{referenceText} · {SelectedAspectRatio} · {SelectedResolution}";
            }
        }

        public string FlowSummaryCountText => $"{OutputCount} 张";

        /// <summary>
        /// An output count above one is drawn with the error brush.
        /// </summary>
        public Brush FlowSummaryCountForeground => OutputCount > 1 ? ErrorStatusBrush : FlowSummaryNormalBrush;

        public string ModelConnectionStatus
        {
            get => _modelConnectionStatus;
            private set => SetProperty(ref _modelConnectionStatus, value);
        }

        public Brush ModelConnectionForeground
        {
            get => _modelConnectionForeground;
            private set => SetProperty(ref _modelConnectionForeground, value);
        }

        public ImageSource? PreviewImage
        {
            get => _previewImage;
            private set => SetProperty(ref _previewImage, value);
        }

        public Uri? PreviewVideoSource
        {
            get => _previewVideoSource;
            private set
            {
                if (SetProperty(ref _previewVideoSource, value))
                {
                    // IsVideoPreviewVisible is computed from this source, so it needs its own
                    // change notification.
                    OnPropertyChanged(nameof(IsVideoPreviewVisible));
                }
            }
        }

        public bool IsVideoPreviewVisible => PreviewVideoSource is not null;

        public string Prompt
        {
            get => _prompt;
            set
            {
                if (SetProperty(ref _prompt, value))
                {
                    GenerateImageCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (SetProperty(ref _statusMessage, value))
                {
                    // A changed message always resets the colour to normal, so an error brush must
                    // be set after the message or it is overwritten.
                    StatusForeground = NormalStatusBrush;
                }
            }
        }

        public Brush StatusForeground
        {
            get => _statusForeground;
            private set => SetProperty(ref _statusForeground, value);
        }
    }
}
