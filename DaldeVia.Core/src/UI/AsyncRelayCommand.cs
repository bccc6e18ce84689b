/*
 * Wraps an asynchronous delegate as a command that turns itself off while running: Execute sets a
 * running flag and raises CanExecuteChanged so bound controls re-query CanExecute and disable,
 * then clears the flag and raises again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DaldeVia.Core.UI;

/// <summary>An asynchronous <see cref="ICommand"/> that is disabled while it runs and reports
/// failures to an optional error handler.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private readonly Action<Exception>? _onError;
    private bool _running;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null, Action<Exception>? onError = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, Action<Exception>? onError = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute(), onError)
    {
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The running flag overrides the caller's predicate; with no predicate the command is enabled
    /// whenever idle.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            // Resuming on the captured context keeps the finally block's event raise there; an
            // exception goes to the error handler, or is dropped when none was given.
            await _execute(parameter).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            _onError?.Invoke(e);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
