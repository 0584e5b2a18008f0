using System.Collections.Generic;

namespace PriviRo.AiRender.Core.PromptTemplates
{
    /// <summary>
    /// One {{Key}} placeholder of a template body; the catalog accepts only the "enum" type.
    /// </summary>
    public sealed class PromptTemplateVariableDefinition
    {
        public string Key { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public List<string> Values { get; set; } = new List<string>();

        public List<string> Examples { get; set; } = new List<string>();

        public string Default { get; set; } = string.Empty;

        public bool IsEnum => Type == "enum";
    }
}
