/*
 * Flags saying which image-based inputs a template accepts, both off by default.
 */
namespace PriviRo.AiRender.Core.PromptTemplates
{
    public sealed class PromptTemplateRequirements
    {
        public bool SupportsImageToImage { get; set; } = false;

        public bool SupportsImageToVideo { get; set; } = false;
    }
}
