/*
 * Wraps a synchronous action and optional predicate as an ICommand. The predicate is never
 * watched, so the owner calls RaiseCanExecuteChanged when its inputs change.
 */
using System;
using System.Windows.Input;

namespace PriviRo.AiRender.UI.Commands;

/// <summary>
/// Synchronous command; a null can-execute predicate leaves it always enabled.
/// </summary>
public sealed class DelegateCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public DelegateCommand(Action execute, Func<bool>? canExecute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With a predicate, each call re-runs it, so its answer tracks current state.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // Execute re-checks the predicate, so a direct call while disabled does nothing.
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
