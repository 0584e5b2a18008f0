/*
 * Manages the reference-video and prompt-template inputs of the render window: cleaning up and
 * checking the optional reference video URL, building a one-line video summary, applying a
 * selected prompt template, listing template variables to highlight, and keeping the output count
 * within range. Changing the URL updates the derived flag, the summary, the description text and
 * whether the generate command can run. Highlight terms join each template variable, either its
 * trimmed value or its "{{key}}" placeholder if empty, with the U+001F unit separator.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using PriviRo.AiRender.Core;
using PriviRo.AiRender.UI.Commands;

namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>负责AiRenderWindow的状态、命令与业务交互。</summary>
public sealed partial class AiRenderWindowViewModel : ViewModelBase
{
    /// <summary>获取首帧图与可选参考视频共同形成的只读执行摘要。</summary>
    public string VideoFlowSummary =>
        string.Format(
            "{0} · {1} · {2} · {3}s · 1 条 · {4}",
            HasReferenceVideo ? "首帧 + 参考视频" : "首帧图生视频",
            SelectedVideoAspectRatio,
            SelectedVideoResolution,
            SelectedVideoDurationSeconds,
            GenerateVideoAudio ? "含音频" : "无音频");

    /// <summary>获取或设置公网参考视频 HTTPS 地址。</summary>
    public string ReferenceVideoUrl
    {
        get => _referenceVideoUrl;
        set
        {
            // A null value is stored as an empty string, so HasReferenceVideo and the description
            // check never see null.
            string nextValue = value ?? string.Empty;
            // SetProperty returns false when the value is unchanged, and the early return then
            // skips the dependent notifications.
            if (!SetProperty(ref _referenceVideoUrl, nextValue, nameof(ReferenceVideoUrl)))
            {
                return;
            }

            OnPropertyChanged(nameof(HasReferenceVideo));
            OnPropertyChanged(nameof(VideoFlowSummary));
            ReferenceVideoDescription = GetReferenceVideoDescription(_referenceVideoUrl);
            // Generating a video may depend on the URL, so the command is told to ask again
            // whether it can run.
            GenerateVideoCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>获取是否已填写公网参考视频地址。</summary>
    public bool HasReferenceVideo => !string.IsNullOrWhiteSpace(ReferenceVideoUrl);

    /// <summary>获取或设置是否请求官方参考视频音频。</summary>
    public bool GenerateVideoAudio
    {
        get => _generateVideoAudio;
        set
        {
            // The summary shows the audio choice, so it is refreshed only when the flag really
            // changes.
            if (SetProperty(ref _generateVideoAudio, value, nameof(GenerateVideoAudio)))
            {
                OnPropertyChanged(nameof(VideoFlowSummary));
            }
        }
    }

    /// <summary>获取参考视频地址的说明文本。</summary>
    public string ReferenceVideoDescription
    {
        get => _referenceVideoDescription;
        private set =>
            SetProperty(ref _referenceVideoDescription, value, nameof(ReferenceVideoDescription));
    }

    /// <summary>清除视频参考输入，并回到仅使用首帧图片的模式。</summary>
    public void ClearReferenceVideo()
    {
        // Going through the setter, not the field, refreshes the summary, the description and the
        // command.
        ReferenceVideoUrl = string.Empty;
        StatusMessage = "参考视频已清除。";
        StatusForeground = NormalStatusBrush;
    }

    private static string GetReferenceVideoDescription(string value)
    {
        // Whitespace counts as no video, matching HasReferenceVideo.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "未填写时仅使用首帧图片生成视频。";
        }

        return TryGetSafeReferenceVideoUri(value, out _)
            ? "已填写公网 HTTPS 地址；提交后由火山方舟直接读取。"
            : "地址无效：请输入完整的公网 HTTPS 视频直链。";
    }

    private static bool TryGetSafeReferenceVideoUri(string value, out Uri? uri)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? absoluteUri) ||
            !string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(absoluteUri.Host) ||
            !string.IsNullOrEmpty(absoluteUri.UserInfo) ||
            absoluteUri.IsLoopback)
        {
            uri = null;
            return false;
        }

        uri = absoluteUri;
        return true;
    }

    /// <summary>获取提示词模板选项。</summary>
    public ObservableCollection<PromptTemplateOptionViewModel> PromptTemplates => _promptTemplates;

    /// <summary>获取当前模板的占位变量状态。</summary>
    public ObservableCollection<PromptTemplateVariableViewModel> PromptTemplateVariables => _templateVariables;

    /// <summary>获取或设置当前选中的模板。</summary>
    public PromptTemplateOptionViewModel? SelectedPromptTemplate
    {
        get => _selectedPromptTemplate;
        set
        {
            // The template is applied only on a real change to a non-null template, and not while
            // the selection is being set internally, which stops the template from being applied
            // again.
            if (SetProperty(ref _selectedPromptTemplate, value, nameof(SelectedPromptTemplate)) &&
                !_isChangingPromptTemplateInternally &&
                value is not null)
            {
                ApplyPromptTemplate(value, captureSnapshot: true);
            }
        }
    }

    /// <summary>获取模板占位与继续操作提示。</summary>
    public string PromptTemplateStatus
    {
        get => _promptTemplateStatus;
        private set => SetProperty(ref _promptTemplateStatus, value, nameof(PromptTemplateStatus));
    }

    /// <summary>获取当前模板是否含需要用户确认的占位变量。</summary>
    public bool HasPromptTemplateVariables => PromptTemplateVariables.Count > 0;

    /// <summary>获取当前提示词中可高亮的变量文本，供提示词输入器显示输入状态。</summary>
    public string PromptHighlightTerms =>
        SelectedPromptTemplate is null
            ? string.Empty
            : string.Join(
                "\u001F",
                PromptTemplateVariables.Select(
                    variable => string.IsNullOrWhiteSpace(variable.Value)
                        ? "{{" + variable.Key + "}}"
                        : variable.Value.Trim()));

    /// <summary>获取或设置出图数量。</summary>
    public int OutputCount
    {
        get => _outputCount;
        set
        {
            // Clamps to the range 1 to MaximumOutputCount: 0 becomes 1, and 9 becomes 4 if the
            // maximum is 4.
            int normalizedValue = Math.Max(1, Math.Min(MaximumOutputCount, value));
            if (SetProperty(ref _outputCount, normalizedValue, nameof(OutputCount)))
            {
                // Summaries are only refreshed after a clamped value actually changes.
                NotifyFlowSummaryChanged();
            }
        }
    }
}
