/*
 * Hosts the level test screen and takes over its window while the view is loaded. Unless Windowed
 * is set, it makes the window borderless, fixed-size and maximized. It also cancels every close
 * request until the view unloads, and on unload it restores the saved window settings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.LevelTest.Views;

public partial class LevelTestLearningView : UserControl, IScreenSign
{
    public bool OwnChrome => true;

    public bool HidesLogout => true;

    /// <summary>
    /// Holds the window captured on load. It is null when the view is not inside a window, and then
    /// nothing is changed or restored.
    /// </summary>
    private Window? _window;
    private WindowState _previousState;
    private WindowStyle _previousStyle;
    private ResizeMode _previousResize;

    public LevelTestLearningView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window is null)
        {
            return;
        }

        _previousState = _window.WindowState;
        _previousStyle = _window.WindowStyle;
        _previousResize = _window.ResizeMode;

        if (!LevelTestModule.Windowed)
        {
            _window.WindowStyle = WindowStyle.None;
            _window.ResizeMode = ResizeMode.NoResize;
            _window.WindowState = WindowState.Maximized;
        }

        // The handler is attached in both modes, so even a windowed exam cannot be closed from the
        // window frame.
        _window.Closing += OnWindowClosing;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            _window.Closing -= OnWindowClosing;
            _window.WindowStyle = _previousStyle;
            _window.ResizeMode = _previousResize;
            _window.WindowState = _previousState;
            _window = null;
        }
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Block Alt+F4 / external close; user must finish via the app flow.
        e.Cancel = true;
    }

    private void OnExitConfirmVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a boxed true passes this check, so hiding the prompt leaves focus where it is.
        if (e.NewValue is true)
        {
            ExitPopupCard.FocusSecondary();
        }
    }
}
