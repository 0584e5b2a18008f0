/*
 * Holds the state of a generation window with an image workspace and a video workspace. The
 * constructor rejects null for its required services and accepts null for the two video services.
 * It builds the fixed option lists and the empty observable collections, then loads the built-in
 * prompt templates, falling back to an empty list if loading fails. It pairs each command with its
 * handler and enable check, then exposes the commands and model collections as read-only
 * properties so bindings always reach the same instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using PriviRo.AiRender.Core.Abstractions;
using PriviRo.AiRender.Core.Capabilities;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.UI.Commands;
using PriviRo.AiRender.UI.Controls;

namespace PriviRo.AiRender.UI.ViewModels
{
    /// <summary>
    /// 主窗口视图模型。
    /// 当前负责截图预览、输出设置、提示词、状态反馈，以及后续生成任务的编排入口。
    /// </summary>
    public sealed partial class AiRenderWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared across all instances and created once; the instance fields for status colour and
        /// model connection colour start out as NormalStatusBrush, so these statics must exist
        /// before any instance is built.
        /// </summary>
        private static readonly Brush NormalStatusBrush = CreateFrozenBrush(Color.FromRgb(107, 114, 128));
        private static readonly Brush SuccessStatusBrush = CreateFrozenBrush(Color.FromRgb(22, 163, 74));
        private static readonly Brush ErrorStatusBrush = CreateFrozenBrush(Color.FromRgb(220, 38, 38));
        private static readonly Brush FlowSummaryNormalBrush = CreateFrozenBrush(Color.FromRgb(37, 99, 235));

        /// <summary>
        /// 窗口预览图像源。
        /// </summary>
        private ImageSource? _previewImage;
        /// <summary>
        /// Video preview source, kept separately from the image preview above.
        /// </summary>
        private Uri? _previewVideoSource;

        /// <summary>
        /// 输出设置服务。
        /// </summary>
        private static readonly CaptureSizeResolver SizeResolver = new(BuiltInImageCapabilities.Seedream);

        /// <summary>
        /// Required services; the constructor throws ArgumentNullException if any of these is null.
        /// </summary>
        private readonly IViewportCaptureService _captureService;
        private readonly GenerationTaskCoordinator _taskCoordinator;
        private readonly IAiRenderSettingsStore _settingsStore;
        private readonly IProviderImageModelCatalog _modelCatalog;
        /// <summary>
        /// Optional video services, stored exactly as passed and so possibly null; code using them
        /// must handle that.
        /// </summary>
        private readonly VideoGenerationTaskCoordinator? _videoTaskCoordinator;
        private readonly IProviderVideoModelCatalog? _videoModelCatalog;
        private readonly Action _openApiSettings;

        /// <summary>
        /// 当前用于生成的基础图片路径。
        /// </summary>
        private string? _baseImagePath;

        /// <summary>
        /// 当前用于结构约束的深度图片路径。
        /// </summary>
        private string? _depthImagePath;

        /// <summary>
        /// 是否按默认建议生成视窗机位的深度图。
        /// </summary>
        private bool _captureDepthMap;

        /// <summary>
        /// Generation run state: the cancel command's enable check reads _isGenerating directly,
        /// and _generationCancellation is null until a source is assigned.
        /// </summary>
        private TaskCardViewModel? _selectedTask;
        private bool _isGenerating;
        private bool _isInitialized;
        private CancellationTokenSource? _generationCancellation;
        private ImageModelOption? _selectedModel;

        /// <summary>
        /// 最近一次视口截图的目标输出尺寸。
        /// </summary>
        private PixelSize? _inputPixelSize;

        /// <summary>
        /// 标记当前基础图与输入尺寸是否来自 Rhino 视口截图。
        /// </summary>
        private bool _baseImageFromViewport;

        private bool _isRefreshingModels;
        private bool _isApplyingModelCatalog;
        private bool _isApplyingVideoModelCatalog;
        /// <summary>
        /// Assigned once in the constructor, either from the loaded catalog or as an empty array
        /// when loading throws, so it is never null after construction.
        /// </summary>
        private readonly IReadOnlyList<PromptTemplateOptionViewModel> _allPromptTemplates;
        private PromptTemplateOptionViewModel? _selectedPromptTemplate;
        private bool _isChangingPromptTemplateInternally;
        private int _selectedResultIndex;
        private bool _isLocalEdit;
        private bool _hasMask;
        private bool _isVideoWorkspace;
        private ImageModelOption? _selectedVideoModel;
        private bool _generateVideoAudio;

        /// <summary>
        /// Each command is created once in the constructor and returned unchanged by its public
        /// property.
        /// </summary>
        private readonly AsyncCommand _captureViewportCommand;
        private readonly AsyncCommand _generateImageCommand;
        private readonly AsyncCommand _captureVideoFirstFrameCommand;
        private readonly AsyncCommand _generateVideoCommand;
        private readonly DelegateCommand _cancelGenerationCommand;
        private readonly DelegateCommand _openApiSettingsCommand;
        private readonly AsyncCommand _refreshModelsCommand;
        private readonly DelegateCommand _clearBaseImageCommand;
        private readonly DelegateCommand _clearReferenceImagesCommand;
        private readonly DelegateCommand _previousResultCommand;
        private readonly DelegateCommand _nextResultCommand;
        /// <summary>
        /// Readonly references to observable collections, so a view bound to them keeps receiving
        /// change notifications from the same instance.
        /// </summary>
        private readonly ObservableCollection<ImageModelOption> _availableModels;
        private readonly ObservableCollection<ImageModelOption> _availableVideoModels;
        /// <summary>
        /// Fixed image option lists built as plain arrays in the constructor.
        /// </summary>
        private readonly IReadOnlyList<string> _availableAspectRatios;
        private readonly IReadOnlyList<string> _availableResolutions;
        /// <summary>
        /// Video option collections start empty and are given contents only through code run after
        /// construction.
        /// </summary>
        private readonly ObservableCollection<string> _availableVideoAspectRatios;
        private readonly ObservableCollection<string> _availableVideoResolutions;
        private readonly ObservableCollection<int> _availableVideoDurations;
        private readonly ObservableCollection<PromptTemplateOptionViewModel> _promptTemplates;
        private readonly ObservableCollection<PromptTemplateVariableViewModel> _templateVariables;
        /// <summary>
        /// Null until a provider is assigned.
        /// </summary>
        private Func<MaskExportPackage>? _maskExportPackageProvider;

        private string _depthMapDescription = "建筑视窗生成建议开启。";
        private string _prompt = ImageWorkspaceSettings.DefaultPrompt;
        private string _statusMessage = "已就绪：可直接文生图，或添加 Rhino 截图/基础图片进行图生图。";
        private Brush _statusForeground = NormalStatusBrush;
        /// <summary>
        /// The default detail text matches the default 16:9 ratio: 2048 / 16 = 128 and 128 × 9 =
        /// 1152.
        /// </summary>
        private string _captureDetails = "目标尺寸：2048 × 1152";
        private string _selectedAspectRatio = "16:9";
        private string _selectedResolution = "2K";
        private string _baseImageDescription = "不添加时将执行文生图。";
        /// <summary>
        /// Remembers a duration per model id, ignoring case, so "ModelA" and "modela" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, int> _videoDurationByModelId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private string _modelConnectionStatus = "模型列表尚未刷新";
        private Brush _modelConnectionForeground = NormalStatusBrush;
        /// <summary>
        /// Keys are compared ordinally and are case-sensitive, unlike the per-model duration map
        /// above.
        /// </summary>
        private readonly Dictionary<string, string> _promptTemplateVariableMemory = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _rememberedImageTemplateId = string.Empty;
        private string _rememberedVideoTemplateId = string.Empty;
        private string _promptTemplateStatus = string.Empty;
        /// <summary>
        /// One output is requested by default, and the maximum also starts at one.
        /// </summary>
        private int _outputCount = 1;
        private int _maximumOutputCount = 1;
        private string _selectedVideoAspectRatio = "16:9";
        private string _selectedVideoResolution = "720p";
        private int _selectedVideoDurationSeconds = 5;
        private string _videoPrompt = VideoWorkspaceSettings.DefaultPrompt;
        private string _videoModelConnectionStatus = "Seedance 模型列表尚未刷新";
        private string _referenceVideoUrl = string.Empty;
        private string _referenceVideoDescription = "未填写时仅使用首帧图片生成视频。";
        /// <summary>
        /// Created with the instance and never replaced, so it is always available when a token is
        /// needed.
        /// </summary>
        private readonly CancellationTokenSource _recoveryCancellation = new CancellationTokenSource();
        private readonly ObservableCollection<ReferenceImageItem> _referenceImages = new ObservableCollection<ReferenceImageItem>();

        private readonly ObservableCollection<TaskCardViewModel> _tasks = new();

        public AiRenderWindowViewModel(
            IViewportCaptureService captureService,
            GenerationTaskCoordinator taskCoordinator,
            IAiRenderSettingsStore settingsStore,
            IProviderImageModelCatalog modelCatalog,
            Action openApiSettings,
            VideoGenerationTaskCoordinator? videoTaskCoordinator,
            IProviderVideoModelCatalog? videoModelCatalog)
        {
            // Guard clauses run first so that a missing required service fails at construction
            // rather than when a command first runs.
            _captureService = captureService ?? throw new ArgumentNullException(nameof(captureService));
            _taskCoordinator = taskCoordinator ?? throw new ArgumentNullException(nameof(taskCoordinator));
            _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
            _modelCatalog = modelCatalog ?? throw new ArgumentNullException(nameof(modelCatalog));
            _openApiSettings = openApiSettings ?? throw new ArgumentNullException(nameof(openApiSettings));
            _videoTaskCoordinator = videoTaskCoordinator;
            _videoModelCatalog = videoModelCatalog;

            // Model lists start empty.
            _availableModels = new ObservableCollection<ImageModelOption>();
            _availableVideoModels = new ObservableCollection<ImageModelOption>();

            // The last entry is a non-numeric choice that keeps the source ratio, so code reading
            // the selected ratio cannot assume it always parses as width:height.
            _availableAspectRatios = new[]
            {
                "16:9",
                "4:3",
                "1:1",
                "3:4",
                "9:16",
                "维持比例"
            };

            _availableResolutions = new[]
            {
                "1K",
                "2K",
                "4K"
            };

            // The three video collections are assigned before ApplyVideoCapabilities is called
            // with no model information, so that call always finds them non-null.
            _availableVideoAspectRatios = new ObservableCollection<string>();
            _availableVideoResolutions = new ObservableCollection<string>();
            _availableVideoDurations = new ObservableCollection<int>();
            ApplyVideoCapabilities(null, null);

            // Created before the template load so that RefreshPromptTemplateOptions below has both
            // collections available, whichever branch runs.
            _promptTemplates = new ObservableCollection<PromptTemplateOptionViewModel>();
            _templateVariables = new ObservableCollection<PromptTemplateVariableViewModel>();

            // Any exception from loading is caught and turned into a status message, so a broken
            // template library never stops the window from being built.
            try
            {
                var catalog = PriviRo.AiRender.Core.PromptTemplates.BuiltInPromptTemplateCatalog.Load();
                _allPromptTemplates = catalog.Templates
                    .Select(item => new PromptTemplateOptionViewModel(item))
                    .ToArray();

                // With 12 templates and no warnings the status reads "已加载 12 条内置模板。"; with 2
                // warnings it also reports that 2 invalid templates were skipped.
                _promptTemplateStatus = catalog.Warnings.Count == 0
                    ? $"已加载 {_allPromptTemplates.Count} 条内置模板。"
                    : $"已加载 {_allPromptTemplates.Count} 条模板，跳过 {catalog.Warnings.Count} 条无效模板。";
            }
            catch (Exception ex)
            {
                // Both branches assign the readonly field, which the compiler requires for
                // definite assignment.
                _allPromptTemplates = Array.Empty<PromptTemplateOptionViewModel>();
                _promptTemplateStatus = "提示词库加载失败：" + ex.Message;
            }

            // Runs after _allPromptTemplates is set on either path, so it sees either the loaded
            // list or the empty array.
            RefreshPromptTemplateOptions();

            // Each command receives a handler and a check method; the check decides when the bound
            // control is enabled.
            _captureViewportCommand = new AsyncCommand(
                CaptureViewportAsync,
                CanCaptureViewport);

            _generateImageCommand = new AsyncCommand(
                GenerateImageAsync,
                CanGenerate);

            _captureVideoFirstFrameCommand = new AsyncCommand(
                CaptureVideoFirstFrameAsync,
                CanCaptureVideoFirstFrame);

            _generateVideoCommand = new AsyncCommand(
                RunVideoAsync,
                CanGenerateVideo);

            // Enabled only while _isGenerating is true.
            _cancelGenerationCommand = new DelegateCommand(
                CancelGeneration,
                () => _isGenerating);

            // Calls the delegate supplied to the constructor and passes no enable check.
            _openApiSettingsCommand = new DelegateCommand(
                _openApiSettings,
                null);

            _refreshModelsCommand = new AsyncCommand(
                RefreshModelsAsync,
                CanRefreshModels);

            _clearBaseImageCommand = new DelegateCommand(
                ClearBaseImage,
                CanClearBaseImage);

            _clearReferenceImagesCommand = new DelegateCommand(
                ClearReferenceImages,
                CanClearReferenceImages);

            _previousResultCommand = new DelegateCommand(
                ShowPreviousResult,
                CanShowPreviousResult);

            _nextResultCommand = new DelegateCommand(
                ShowNextResult,
                CanShowNextResult);

            // Runs last, after every field and command has been set, so the summary reflects the
            // initial ratio, resolution and capture state.
            UpdateOutputSpecSummary();
        }

        /// <summary>
        /// Expose the instances created in the constructor; none of these properties has a setter.
        /// </summary>
        public AsyncCommand CaptureViewportCommand => _captureViewportCommand;

        /// <summary>
        /// 调用当前图片生成提供方。
        /// </summary>
        public AsyncCommand GenerateImageCommand => _generateImageCommand;

        public AsyncCommand CaptureVideoFirstFrameCommand => _captureVideoFirstFrameCommand;

        public AsyncCommand GenerateVideoCommand => _generateVideoCommand;

        public DelegateCommand CancelGenerationCommand => _cancelGenerationCommand;

        /// <summary>
        /// 打开 API / 模型设置页。
        /// </summary>
        public DelegateCommand OpenApiSettingsCommand => _openApiSettingsCommand;

        /// <summary>
        /// 刷新当前站点可用模型列表。
        /// </summary>
        public AsyncCommand RefreshModelsCommand => _refreshModelsCommand;

        /// <summary>
        /// 清除当前基础图片或结果图片。
        /// </summary>
        public DelegateCommand ClearBaseImageCommand => _clearBaseImageCommand;

        /// <summary>
        /// 清除所有参考图。
        /// </summary>
        public DelegateCommand ClearReferenceImagesCommand => _clearReferenceImagesCommand;

        /// <summary>
        /// 切换到上一个历史结果。
        /// </summary>
        public DelegateCommand PreviousResultCommand => _previousResultCommand;

        /// <summary>
        /// 切换到下一个历史结果。
        /// </summary>
        public DelegateCommand NextResultCommand => _nextResultCommand;

        /// <summary>
        /// 当前可选的图片模型列表。
        /// </summary>
        public ObservableCollection<ImageModelOption> AvailableModels => _availableModels;

        /// <summary>
        /// Kept separate from AvailableModels so the video workspace can list different models from
        /// the image workspace.
        /// </summary>
        public ObservableCollection<ImageModelOption> AvailableVideoModels => _availableVideoModels;
    }
}
