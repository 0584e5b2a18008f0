/*
 * Holds mutable image workspace settings, each property starting at a default, with Prompt
 * initialised from the public DefaultPrompt constant.
 */
namespace PriviRo.AiRender.Core.Configuration;

public sealed class ImageWorkspaceSettings
{
    public const string DefaultPrompt =
        "保留原始建筑结构和相机透视，生成专业写实建筑效果图。";

    public string LastSelectedModelId { get; set; } = "kling-v3-omni-text-to-image";

    public string AspectRatio { get; set; } = "维持比例";

    public string Resolution { get; set; } = "2K";

    public int OutputCount { get; set; } = 1;

    public string Prompt { get; set; } = DefaultPrompt;

    public bool CaptureDepthMap { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string LastPromptTemplateId { get; set; } = string.Empty;
}
