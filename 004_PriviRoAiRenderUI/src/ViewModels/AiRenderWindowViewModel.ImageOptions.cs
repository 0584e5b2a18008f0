/*
 * Holds the image-generation options of the render window view model: the selected model, aspect
 * ratio, resolution, depth-map capture, local-edit mode and output-count limit, plus read-only
 * values derived from the selected task's results. Setters go through SetProperty and act only
 * when the value really changes. Dependent computed properties do not notify on their own, so
 * setters raise their notifications and refresh the generate command. FlowSummary turns the base
 * image, depth image, reference images and output spec into a one-line description.
 */
using System.IO;
using System.Windows;
using PriviRo.AiRender.Core.Abstractions;
using PriviRo.AiRender.UI.Commands;

namespace PriviRo.AiRender.UI.ViewModels
{
    /// <summary>
    /// AI 渲染主窗口 ViewModel。
    /// </summary>
    public sealed partial class AiRenderWindowViewModel : ViewModelBase
    {
        public int MaximumOutputCount
        {
            get => _maximumOutputCount;
            private set
            {
                // Lowering the cap below the current count clamps OutputCount and posts a status
                // message; for example, a count of 4 with a new cap of 2 becomes 2. Raising the
                // cap leaves OutputCount unchanged.
                if (SetProperty(ref _maximumOutputCount, value))
                {
                    OnPropertyChanged(nameof(IsOutputCountReadOnly));
                    if (OutputCount > value)
                    {
                        OutputCount = value;
                        StatusMessage = $"根据当前模型和输入图片数量，生成张数已调整为 {value}。";
                    }
                }
            }
        }

        /// <summary>
        /// A cap of 1 or less leaves nothing to choose, so the count is reported as read-only.
        /// </summary>
        public bool IsOutputCountReadOnly => MaximumOutputCount <= 1;
        public bool HasMultipleResults => SelectedTask is { Results.Count: > 1 };

        public string? CurrentResultPath => GetCurrentResultPath();

        /// <summary>
        /// Requires that the file still exists on disk, so a result whose file was deleted counts
        /// as not selected even though a path is set.
        /// </summary>
        public bool HasSelectedResult =>
            !string.IsNullOrWhiteSpace(CurrentResultPath) && File.Exists(CurrentResultPath);

        /// <summary>
        /// Yields false when no task is selected, because null == false is false.
        /// </summary>
        public bool CanSendCurrentResultToVideo => HasSelectedResult && SelectedTask?.IsVideo == false;

        /// <summary>
        /// The stored index is zero-based and shown one-based: index 0 of 3 results displays "1 /
        /// 3". Empty when there is no task or no results.
        /// </summary>
        public string ResultNavigationText =>
            SelectedTask is { Results.Count: > 0 }
                ? $"{_selectedResultIndex + 1} / {SelectedTask.Results.Count}"
                : string.Empty;

        /// <summary>
        /// 当前选择的模型。
        /// </summary>
        public ImageModelOption? SelectedModel
        {
            get => _selectedModel;
            set
            {
                if (SetProperty(ref _selectedModel, value))
                {
                    // While a model catalog is being applied, the output-count update is skipped,
                    // but the summary, message and command state still refresh.
                    if (!_isApplyingModelCatalog)
                    {
                        UpdateOutputCountCapability();
                    }

                    NotifyFlowSummaryChanged();
                    OnPropertyChanged(nameof(LocalEditCapabilityMessage));
                    GenerateImageCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string SelectedAspectRatio
        {
            get => _selectedAspectRatio;
            set { if (SetProperty(ref _selectedAspectRatio, value)) OnOutputSpecChanged(); }
        }

        public string SelectedResolution
        {
            get => _selectedResolution;
            set { if (SetProperty(ref _selectedResolution, value)) OnOutputSpecChanged(); }
        }

        public string BaseImageDescription
        {
            get => _baseImageDescription;
            private set => SetProperty(ref _baseImageDescription, value);
        }

        /// <summary>
        /// 是否启用深度图捕获。
        /// </summary>
        public bool CaptureDepthMap
        {
            get => _captureDepthMap;
            set
            {
                if (!SetProperty(ref _captureDepthMap, value))
                {
                    return;
                }

                // Turning capture off discards any captured depth image path, so FlowSummary drops
                // its depth part, and it resets the description. Turning it on keeps the existing
                // state.
                if (!value)
                {
                    _depthImagePath = null;
                    DepthMapDescription = "建筑视窗生成建议开启。";
                }

                UpdateOutputCountCapability();
                NotifyFlowSummaryChanged();
            }
        }

        /// <summary>
        /// 深度图描述文本。
        /// </summary>
        public string DepthMapDescription
        {
            get => _depthMapDescription;
            private set => SetProperty(ref _depthMapDescription, value);
        }

        /// <summary>
        /// 是否可以捕获深度图。
        /// </summary>
        public bool CanCaptureDepthMap => IsQuickRender;

        public string FlowSummary
        {
            get
            {
                // Local edit takes precedence; otherwise the base image and reference count pick
                // one of four labels. A base image with 2 references gives the reference-guided
                // render label followed by " · 1 张基础图 · 2 张参考图".
                var mode = IsLocalEdit
                    ? "局部修改"
                    : string.IsNullOrWhiteSpace(_baseImagePath)
                        ? ReferenceImages.Count == 0 ? "文生图" : "参考图引导生成"
                        : ReferenceImages.Count == 0 ? "图生图" : "参考图引导渲染";
                var baseSummary = string.IsNullOrWhiteSpace(_baseImagePath) ? string.Empty : " · 1 张基础图";
                var depthSummary = string.IsNullOrWhiteSpace(_depthImagePath) ? string.Empty : " · 深度辅助";
                var referenceSummary = ReferenceImages.Count == 0 ? string.Empty : $" · {ReferenceImages.Count} 张参考图";
                return $"{mode}{baseSummary}{depthSummary}{referenceSummary} · {SelectedAspectRatio} · {SelectedResolution} · {OutputCount} 张";
            }
        }

        public bool IsLocalEdit
        {
            get => _isLocalEdit;
            private set
            {
                // IsQuickRender, CanCaptureDepthMap and the button text depend on this flag, so
                // each is notified explicitly here.
                if (SetProperty(ref _isLocalEdit, value))
                {
                    OnPropertyChanged(nameof(IsQuickRender));
                    OnPropertyChanged(nameof(CanCaptureDepthMap));
                    OnPropertyChanged(nameof(GenerateButtonText));
                    OnPropertyChanged(nameof(LocalEditCapabilityMessage));
                    UpdateOutputCountCapability();
                    NotifyFlowSummaryChanged();
                    GenerateImageCommand.RaiseCanExecuteChanged();
                }
            }
        }
    }
}
