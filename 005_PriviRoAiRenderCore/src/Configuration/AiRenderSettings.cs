/*
 * Groups the render settings in one object: a schema version defaulting to 1, plus nullable
 * sections for the provider connection, both workspaces and prompt template variables.
 */
using System.Collections.Generic;

namespace PriviRo.AiRender.Core.Configuration;

public sealed class AiRenderSettings
{
    public int SchemaVersion { get; set; } = 1;
    public ProviderConnectionSettings? VolcengineArk { get; set; }
    public ImageWorkspaceSettings? ImageWorkspace { get; set; }
    public VideoWorkspaceSettings? VideoWorkspace { get; set; }
    public Dictionary<string, string>? PromptTemplateVariables { get; set; }
}
