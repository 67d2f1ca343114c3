/*
 * Wraps an async delegate as an ICommand that will not start again while an earlier run is still
 * in progress. Execute sets a running flag and raises CanExecuteChanged so bound controls can
 * disable. It then awaits the delegate and logs any exception through CrashLog, so nothing escapes
 * the async void method. Last, it clears the flag and raises the event again.
 */
namespace OutlineLegacy.ViewModels;

using System;
using System.Threading.Tasks;
using System.Windows.Input;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object, Task> _execute;
    private readonly Predicate<object> _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        : this(_ => execute(), canExecute == null ? (Predicate<object>)null : _ => canExecute())
    {
    }

    public AsyncRelayCommand(Func<object, Task> execute, Predicate<object> canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter) => !_running && (_canExecute == null || _canExecute(parameter));

    public async void Execute(object parameter)
    {
        // Checked again here because Execute can be called without a prior CanExecute call.
        if (!CanExecute(parameter)) return;
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter);
        }
        catch (Exception e)
        {
            CrashLog.Write("command", e);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
