/*
 * Holds the video workspace choices with their defaults: 16:9, 720p, five seconds, audio off and
 * the built-in prompt.
 */
namespace PriviRo.AiRender.Core.Configuration;

public sealed class VideoWorkspaceSettings
{
    public const string DefaultPrompt = "保持建筑主体和首帧构图，镜头缓慢向前推进，光影自然变化。";

    public string? LastSelectedModelId { get; set; }
    public string? AspectRatio { get; set; } = "16:9";
    public string? Resolution { get; set; } = "720p";
    public int DurationSeconds { get; set; } = 5;
    /// <summary>
    /// Starts as DefaultPrompt, but the nullable type lets it be cleared to null.
    /// </summary>
    public string? Prompt { get; set; } = DefaultPrompt;
    public bool GenerateAudio { get; set; }
    public string? LastPromptTemplateId { get; set; }
}
