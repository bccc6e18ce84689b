/*
 * Wraps a synchronous delegate and optional predicate as a command; the parameterless constructor
 * adapts both to the parameter form and ignores the argument.
 */
using System;
using System.Windows.Input;

namespace DaldeVia.Core.UI;

/// <summary>A synchronous <see cref="ICommand"/> backed by delegates.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command is always enabled; CanExecuteChanged fires only when
    /// RaiseCanExecuteChanged is called.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
