using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using ViewModel = Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases.WordExamViewModel;

namespace Selmelin.WPF.Academy.Views.Academy.Word.Phases;

public partial class WordExamView : UserControl
{
    /// <summary>
    /// A view model set after Loaded is not hooked, because HookViewModel runs only from Loaded.
    /// </summary>
    private ViewModel? _vm; // 이벤트 해제를 위해 참조 보관

    public WordExamView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            HookViewModel();
            FocusCurrentInput();
        };

        Unloaded += (_, _) => UnhookViewModel();
    }

    private void HookViewModel()
    {
        // A repeated Loaded event would otherwise subscribe the same handler twice.
        if (_vm is not null) return;

        _vm = DataContext as ViewModel;
        if (_vm is not null)
            _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void UnhookViewModel()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnVmPropertyChanged;
        // Clearing the field lets the next Loaded hook whatever DataContext is current then.
        _vm = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // CurrentItem이 바뀌면 다음 문제의 입력 칸으로 포커스 전환
        if (e.PropertyName == nameof(ViewModel.CurrentItem))
            FocusCurrentInput();
    }

    /// <summary>
    /// With no view model hooked, IsEtymology counts as false and focus goes to EnglishWriteInput.
    /// </summary>
    private void FocusCurrentInput()
    {
        // Dispatcher 보장: 페이즈 전환 직후엔 바인딩/VisualManager가 아직 다음 프레임
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // 해석 모드면 EtymologyInput에, 작성 모드면 EnglishWriteInput에 포커스
            Keyboard.Focus((_vm?.IsEtymology ?? false) ? EtymologyInput : EnglishWriteInput);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
}
