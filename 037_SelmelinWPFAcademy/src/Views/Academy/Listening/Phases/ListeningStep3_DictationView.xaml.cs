/*
 * Turns raw keyboard input on the Root element into calls on the dictation view model: Enter,
 * Backspace and Space become commands, other typed characters are sent one at a time, and gaining
 * or losing keyboard focus sets IsTypingInProgress. Root is focused on load so keys reach these
 * handlers.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases;

namespace Selmelin.WPF.Academy.Views.Academy.Listening.Phases;

public partial class ListeningStep3_DictationView : UserControl
{
    public ListeningStep3_DictationView()
    {
        InitializeComponent();
        Loaded += (_, _) => Root.Focus();
    }

    private ListeningStep3_DictationViewModel? Vm =>
        DataContext as ListeningStep3_DictationViewModel;

    private void Root_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Vm != null) Vm.IsTypingInProgress = true;
    }

    private void Root_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Vm != null) Vm.IsTypingInProgress = false;
    }

    /// <summary>
    /// Only Enter, Back and Space are acted on; other keys are left unhandled so their text arrives
    /// through TextInput.
    /// </summary>
    private async void Root_KeyDown(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        switch (e.Key)
        {
            case Key.Enter:
                await vm.OnEnterPressedAsync();
                e.Handled = true;
                break;
            case Key.Back:
                vm.OnBackspace();
                e.Handled = true;
                break;
            case Key.Space:
                await vm.OnSpacePressedAsync();
                e.Handled = true;
                break;
        }
    }

    private void Root_TextInput(object sender, TextCompositionEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        if (string.IsNullOrEmpty(e.Text)) return;

        foreach (var ch in e.Text)
        {
            // Spaces, line breaks and other control characters are dropped here because KeyDown
            // already deals with those keys; input "a b" sends 'a' then 'b'.
            if (ch == ' ' || ch == '\r' || ch == '\n' || ch == '\b' || char.IsControl(ch))
                continue;

            vm.OnCharacterInput(ch);
        }

        // Marked handled even when every character was filtered out.
        e.Handled = true;
    }
}
