/*
 * Wraps one template option as an entry in a template group's Leaves.
 */
namespace PriviRo.AiRender.UI.ViewModels;

public sealed class PromptTemplateLeafViewModel
{
    public PromptTemplateLeafViewModel(PromptTemplateOptionViewModel option)
    {
        Option = option;
    }

    public PromptTemplateOptionViewModel Option { get; }
}
