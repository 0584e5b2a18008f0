/*
 * Holds the video side of the render window's state: the image/video workspace switch, the chosen
 * video model, and the aspect ratio, resolution, duration and prompt inputs. Switching workspace
 * remembers the outgoing media type's template and then restores one for the new workspace.
 * Changing the model saves the outgoing model's duration in _videoDurationByModelId, then applies
 * the new model's capabilities with its saved or current duration. While
 * _isApplyingVideoModelCatalog is set, this saving and applying is skipped. Input changes raise
 * estimate or command-state notifications.
 */
using PriviRo.AiRender.Core.Generation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Windows;
using System.Windows.Threading;

namespace PriviRo.AiRender.UI.ViewModels
{
    public sealed partial class AiRenderWindowViewModel : ViewModelBase
    {
        public ObservableCollection<ReferenceImageItem> ReferenceImages => _referenceImages;
        public IReadOnlyList<string> AvailableAspectRatios => _availableAspectRatios;
        public IReadOnlyList<string> AvailableResolutions => _availableResolutions;
        public ObservableCollection<string> AvailableVideoAspectRatios => _availableVideoAspectRatios;
        public ObservableCollection<string> AvailableVideoResolutions => _availableVideoResolutions;
        public ObservableCollection<int> AvailableVideoDurations => _availableVideoDurations;

        public bool IsVideoWorkspace
        {
            get => _isVideoWorkspace;
            private set
            {
                // The side effects below run only when SetProperty reports a real change, so
                // setting the same workspace twice does nothing.
                if (SetProperty(ref _isVideoWorkspace, value))
                {
                    // Entering video remembers the current template as the image template, but
                    // only if it is an image template; leaving video does the same for a video
                    // template, before a template for the new workspace is restored.
                    if (value)
                    {
                        if (SelectedPromptTemplate?.Definition.ParsedMediaType == GenerationMediaType.Image)
                        {
                            _rememberedImageTemplateId = SelectedPromptTemplate.Id;
                        }
                    }
                    else
                    {
                        if (SelectedPromptTemplate?.Definition.ParsedMediaType == GenerationMediaType.Video)
                        {
                            _rememberedVideoTemplateId = SelectedPromptTemplate.Id;
                        }
                    }

                    // IsImageWorkspace is derived from this flag, so its change has to be raised
                    // by hand.
                    OnPropertyChanged(nameof(IsImageWorkspace));
                    RestorePromptTemplateForCurrentWorkspace();
                    RefreshCommandStates();
                }
            }
        }

        public bool IsImageWorkspace => !IsVideoWorkspace;

        public ImageModelOption? SelectedVideoModel
        {
            get => _selectedVideoModel;
            set
            {
                // The old id is read before SetProperty replaces the model, so the outgoing
                // model's duration can be stored under its own id.
                var previousModelId = _selectedVideoModel?.ModelId;
                if (!_isApplyingVideoModelCatalog && !string.IsNullOrWhiteSpace(previousModelId))
                {
                    _videoDurationByModelId[previousModelId] = SelectedVideoDurationSeconds;
                }

                if (SetProperty(ref _selectedVideoModel, value))
                {
                    if (!_isApplyingVideoModelCatalog)
                    {
                        // Example: model A is left at 10 seconds and B has no saved entry, so B
                        // starts at 10; if B is then set to 6 and A is chosen again, A gets its
                        // saved 10 back.
                        var preferredDuration = value is not null &&
                                                _videoDurationByModelId.TryGetValue(value.ModelId, out var savedDuration)
                            ? savedDuration
                            : SelectedVideoDurationSeconds;
                        ApplyVideoCapabilities(value?.ModelId, preferredDuration);
                    }

                    // The summary and the generate command depend on the chosen model, so both are
                    // refreshed after any change.
                    OnPropertyChanged(nameof(VideoFlowSummary));
                    GenerateVideoCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string SelectedVideoAspectRatio
        {
            get => _selectedVideoAspectRatio;
            set
            {
                if (SetProperty(ref _selectedVideoAspectRatio, value))
                {
                    NotifyVideoEstimateChanged();
                }
            }
        }

        public string SelectedVideoResolution
        {
            get => _selectedVideoResolution;
            set
            {
                if (SetProperty(ref _selectedVideoResolution, value))
                {
                    NotifyVideoEstimateChanged();
                }
            }
        }

        public int SelectedVideoDurationSeconds
        {
            get => _selectedVideoDurationSeconds;
            set
            {
                // Clamps to the 4–15 second range, e.g. 3 becomes 4 and 20 becomes 15, so the
                // saved per-model value is always in range.
                var safeValue = Math.Max(4, Math.Min(15, value));
                if (SetProperty(ref _selectedVideoDurationSeconds, safeValue))
                {
                    // Keeps the per-model map current on every duration edit, not only when the
                    // model changes.
                    if (!_isApplyingVideoModelCatalog && SelectedVideoModel is not null)
                    {
                        _videoDurationByModelId[SelectedVideoModel.ModelId] = _selectedVideoDurationSeconds;
                    }

                    NotifyVideoEstimateChanged();
                }
            }
        }

        public string VideoPrompt
        {
            get => _videoPrompt;
            set
            {
                if (SetProperty(ref _videoPrompt, value))
                {
                    // Only the command state is refreshed here, because the prompt's content
                    // affects whether generation may run.
                    GenerateVideoCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string VideoModelConnectionStatus
        {
            get => _videoModelConnectionStatus;
            // Private setter, so only this view model updates the status, and bindings are
            // notified through SetProperty.
            private set => SetProperty(ref _videoModelConnectionStatus, value);
        }
    }
}
