using System.Windows.Input;

namespace TelraTor.Handkasse.Backoffice.Infrastructure;

/// <summary>
/// Command around a synchronous action; its state is re-read on CommandManager.RequerySuggested.
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();
}
