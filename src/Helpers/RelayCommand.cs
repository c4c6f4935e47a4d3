/*
 * The command behind the main window's key bindings: it runs the action it was given with the
 * binding's parameter, and can always run.
 */
using System.Windows.Input;

namespace NeuroGit.Helpers;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
