/*
 * Wraps a parameterless action and an optional guard as a WPF ICommand, and hands
 * CanExecuteChanged subscriptions to CommandManager.RequerySuggested so WPF re-checks the guard by
 * itself.
 */
using System;
using System.Windows.Input;

namespace RalroTra_2025_win_desktop.Common;

public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no guard the command is always enabled. The command parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    
    public void Execute(object? parameter) => _execute();
}
