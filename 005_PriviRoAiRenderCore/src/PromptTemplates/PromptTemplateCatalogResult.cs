using System.Collections.Generic;

namespace PriviRo.AiRender.Core.PromptTemplates
{
    /// <summary>
    /// Templates that passed validation, and one warning per skipped template.
    /// </summary>
    public sealed class PromptTemplateCatalogResult
    {
        public List<PromptTemplateDefinition> Templates { get; set; } = new List<PromptTemplateDefinition>();

        public List<string> Warnings { get; set; } = new List<string>();
    }
}
