/*
 * Base for view models: SetProperty stores a value and raises PropertyChanged only when it differs
 * by the type's default equality, and Dispose runs the virtual Dispose(true) hook at most once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Selmelin.WPF.Common.ViewModels.Base;

/// <summary>화면 ViewModel의 바탕 — 속성 변경 알림과 해제.</summary>
public abstract class BaseViewModel : INotifyPropertyChanged, IDisposable
{
    bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>값이 바뀌었을 때만 넣고 알린다. 바뀌었으면 true.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls no-ops, so subclasses release resources once.
        if (_disposed) return;
        _disposed = true;
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
}
