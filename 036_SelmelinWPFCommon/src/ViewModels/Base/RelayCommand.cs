/*
 * ICommand adapters around delegates: both forms also hand CanExecuteChanged handlers to WPF's
 * CommandManager.RequerySuggested, so bindings re-query on that event or on
 * RaiseCanExecuteChanged, and a missing canExecute means the command is always executable.
 */
using System.Windows.Input;

namespace Selmelin.WPF.Common.ViewModels.Base;

/// <summary>매개변수 없는 명령. 비동기 본문은 끝날 때까지 기다리며 돌린다.</summary>
public class RelayCommand : ICommand
{
    readonly Func<Task> _execute;
    readonly Func<bool>? _canExecute;
    EventHandler? _canExecuteChanged;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(() => { execute(); return Task.CompletedTask; }, canExecute) { }

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
        remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// As async void, Execute returns at the first await, and an exception from the task is raised
    /// on the dispatcher rather than to the caller.
    /// </summary>
    public async void Execute(object? parameter) => await _execute();

    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>매개변수 하나를 받는 명령. 형이 맞지 않는 매개변수는 기본값으로 넘긴다.</summary>
public class RelayCommand<T> : ICommand
{
    readonly Action<T?> _execute;
    readonly Func<T?, bool>? _canExecute;
    EventHandler? _canExecuteChanged;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
        remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Cast(parameter));

    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A null or wrongly typed parameter becomes default(T), e.g. a string passed to
    /// RelayCommand&lt;int&gt; executes and queries with 0.
    /// </summary>
    static T? Cast(object? parameter) => parameter is T t ? t : default;
}
