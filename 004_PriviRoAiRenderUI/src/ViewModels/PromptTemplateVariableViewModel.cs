/*
 * Exposes one template variable for editing. It holds the current text value and a list of choices
 * taken from the definition. It reports each accepted value change to an owner-supplied callback,
 * passing the old and new values.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using PriviRo.AiRender.Core.PromptTemplates;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed class PromptTemplateVariableViewModel : ViewModelBase
{
    /// <summary>
    /// Called with this instance, the previous value and the new value.
    /// </summary>
    private readonly Action<PromptTemplateVariableViewModel, string, string> _changed;

    private string _value;
    private readonly PromptTemplateVariableDefinition _definition;

    private readonly ObservableCollection<string> _values;

    public PromptTemplateVariableViewModel(PromptTemplateVariableDefinition definition, string value, Action<PromptTemplateVariableViewModel, string, string> changed)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // A null initial value is stored as an empty string, so Value never returns null.
        _value = value ?? string.Empty;
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        // Copied once at construction, or left empty when the definition has no values.
        _values = new ObservableCollection<string>(definition.Values ?? Enumerable.Empty<string>());
    }

    public PromptTemplateVariableDefinition Definition => _definition;

    public string Key => Definition.Key;

    public string Label => Definition.Label;

    public bool IsEnum => Definition.IsEnum;

    public ObservableCollection<string> Values => _values;

    public string Example
    {
        get
        {
            // Shows the first example, or a fixed placeholder when there are no examples.
            return Definition.Examples?.FirstOrDefault() ?? "请输入";
        }
    }

    public string Value
    {
        get
        {
            return _value;
        }
        set
        {
            // The old value must be captured here, because SetProperty overwrites _value.
            string oldValue = _value;
            if (SetProperty(ref _value, value ?? string.Empty))
            {
                // Runs only when SetProperty reports a change, with null already turned into an
                // empty string.
                _changed(this, oldValue, _value);
            }
        }
    }
}
