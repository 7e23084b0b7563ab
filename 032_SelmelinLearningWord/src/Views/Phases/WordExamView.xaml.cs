using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Word.ViewModels.Phases;

namespace Selmelin.Learning.Word.Views.Phases;

/// <summary>
/// Scene-only code-behind: focus management for the manual-exam prompts.
/// Whichever box matches <see cref="WordExamViewModel.IsEtymology"/> is
/// focused (both are in the tree - one collapsed - so a static focus hint
/// can't cross prompts; hence the VM-driven focus move).
/// </summary>
public partial class WordExamView : UserControl
{
    private WordExamViewModel? _vm;
    public WordExamView()
    {
        InitializeComponent();
        // Hooking happens on Loaded, not construction, because DataContext may not be set yet.
        Loaded += (_, _) => { HookViewModel(); FocusCurrentInput(); };
        Unloaded += (_, _) => { UnhookViewModel(); };
    }

    private void HookViewModel()
    {
        // Guards against double subscription when Loaded fires again without an Unloaded in
        // between.
        if (_vm != null) return;
        _vm = DataContext as WordExamViewModel;
        if (_vm != null)
            _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void UnhookViewModel()
    {
        if (_vm == null) return;
        // Released on Unloaded so the view model does not keep this view alive.
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of item moves focus; other property changes leave the caret where the
        // learner put it.
        if (e.PropertyName == nameof(WordExamViewModel.CurrentItem))
            FocusCurrentInput();
    }

    /// <summary>Async so the prompt's visibility binding has applied first
    /// (focus on a Collapsed element is ignored).</summary>
    private void FocusCurrentInput()
    {
        // Input priority runs after layout and binding updates have been processed.
        Dispatcher.BeginInvoke(() =>
            Keyboard.Focus(_vm?.IsEtymology == true ? EtymologyInput : EnglishWriteInput),
            System.Windows.Threading.DispatcherPriority.Input);
    }
}
