/*
 * Holds one prompt template's metadata, tags, input requirements, variable definitions and body
 * text, with defaults so a newly constructed instance has no null strings, lists or requirements
 * object; the free-text MediaType is converted to the generation enum on read.
 */
using PriviRo.AiRender.Core.Generation;
using System;
using System.Collections.Generic;

namespace PriviRo.AiRender.Core.PromptTemplates
{
    /// <summary>
    /// Prompt template definition.
    /// </summary>
    public sealed class PromptTemplateDefinition
    {
        public string Id { get; set; } = string.Empty;

        public string Category { get; set; } = "Utility";

        public string SubCategory { get; set; } = "Custom";

        public string Title { get; set; } = string.Empty;

        public string MediaType { get; set; } = "image";

        public List<string> Tags { get; set; } = new List<string>();

        public PromptTemplateRequirements Requirements { get; set; } = new PromptTemplateRequirements();

        public List<PromptTemplateVariableDefinition> Variables { get; set; } = new List<PromptTemplateVariableDefinition>();

        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// Only "video", compared case-insensitively, yields Video; any other value, including
        /// "image", empty, null or "video " with a trailing space, falls back to Image.
        /// </summary>
        public GenerationMediaType ParsedMediaType =>
            string.Equals(MediaType, "video", StringComparison.OrdinalIgnoreCase)
                ? GenerationMediaType.Video
                : GenerationMediaType.Image;
    }
}
