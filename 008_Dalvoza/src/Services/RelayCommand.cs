/*
 * Adapts a delegate and an optional predicate to WPF's ICommand. Handlers of CanExecuteChanged
 * hear both CommandManager requery events and manual RaiseCanExecuteChanged calls.
 */
using System.Windows.Input;

namespace Dalvoza.Services;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _exec;
    private readonly Predicate<object?>? _can;
    private EventHandler? _explicit;
    public RelayCommand(Action<object?> exec, Predicate<object?>? can = null) { _exec = exec; _can = can; }
    public event EventHandler? CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; _explicit += value; }
        remove { CommandManager.RequerySuggested -= value; _explicit -= value; }
    }
    /// <summary>
    /// With no predicate the command is always executable.
    /// </summary>
    public bool CanExecute(object? p) => _can?.Invoke(p) ?? true;
    public void Execute(object? p) => _exec(p);
    public void RaiseCanExecuteChanged() => _explicit?.Invoke(this, EventArgs.Empty);
}
