using System.Collections.Generic;

namespace PriviRo.AiRender.UI.ViewModels;

/// <summary>
/// One category of the template picker; Key is the category's display name.
/// </summary>
public sealed class PromptTemplateGroupViewModel : ViewModelBase
{
    private bool _isExpanded;

    public PromptTemplateGroupViewModel(string key, IReadOnlyList<PromptTemplateLeafViewModel> leaves)
    {
        Key = key;
        Leaves = leaves;
    }

    public string Key { get; }

    public IReadOnlyList<PromptTemplateLeafViewModel> Leaves { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}
