using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>
/// A unit navigation button; its label carries the unit's sign-off mark,
/// which can change while the button is shown.
/// </summary>
public sealed class SyntaxDevUnitButton(int unitId, string tip, bool isCurrent) : BaseViewModel
{
    private bool _isSoundReady;
    private SyntaxDemoSignoff.State _signoff;
    public int UnitId { get; } = unitId;
    /// <summary>
    /// Only the last two digits of the unit id are shown, so 1203 reads "3"; a confirmed unit gets
    /// ✓, a changed one gets !, any other state gets no mark.
    /// </summary>
    public string Label => $"{UnitId % 100}" + (Signoff == SyntaxDemoSignoff.State.Confirmed ? "✓" : Signoff == SyntaxDemoSignoff.State.Changed ? "!" : "");
    public bool IsSoundReady { get => _isSoundReady; set => SetProperty(ref _isSoundReady, value); }
    /// <summary>
    /// Label is computed from Signoff, so it has to be raised by hand, otherwise the button keeps
    /// its old mark.
    /// </summary>
    public SyntaxDemoSignoff.State Signoff { get => _signoff; set { SetProperty(ref _signoff, value); OnPropertyChanged(nameof(Label)); } }
    public string Tip { get; } = tip;
    public bool IsCurrent { get; } = isCurrent;
}

/// <summary>
/// One swatch of the colour row, with its picked state.
/// </summary>
public sealed class SyntaxColorSwatch(int index, string hex) : BaseViewModel
{
    private bool _isPicked;
    public int Index { get; } = index;
    public string Hex { get; } = hex;
    public bool IsPicked { get => _isPicked; set => SetProperty(ref _isPicked, value); }
}

/// <summary>
/// One timing knob row (name · value · its own ▲▼) over a
/// SyntaxDemoTiming.Knob.
/// </summary>
public sealed class SyntaxTimingKnob : BaseViewModel
{
    private readonly SyntaxDemoTiming.Knob _knob;
    private readonly SyntaxDemoTiming _timing;
    private readonly Action _changed;
    private string _label = "";
    private bool _isActive;

    public SyntaxTimingKnob(SyntaxDemoTiming.Knob knob, SyntaxDemoTiming timing, Action changed)
    {
        _knob = knob;
        _timing = timing;
        _changed = changed;
        UpCommand = new RelayCommand(() => Move(1), null);
        // Down is disabled once one more step would go below zero; at 300 ms with a 250 ms step it
        // is off.
        DownCommand = new RelayCommand(() => Move(-1), () => _knob.Get(_timing) - _knob.StepMs >= 0);
    }

    public string Key => _knob.Label;
    /// <summary>The row label shown — a caller-supplied name or, when
    /// unset, the raw knob key.</summary>
    public string Label { get => _label.Length > 0 ? _label : _knob.Label; set => SetProperty(ref _label, value); }
    public string ValueText => SyntaxDemoTiming.Sec(_knob.Get(_timing));
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public RelayCommand UpCommand { get; }
    public RelayCommand DownCommand { get; }

    private void Move(int dir)
    {
        // The clamp keeps the value at zero or above even when the command is run without its
        // guard being checked.
        var v = Math.Max(0, _knob.Get(_timing) + dir * _knob.StepMs);
        _knob.Set(_timing, v);
        OnPropertyChanged(nameof(ValueText));
        // A changed value can flip whether Down is allowed, so its guard is asked again after
        // every move.
        DownCommand.RaiseCanExecuteChanged();
        // The owner is told after the value is stored and the row is refreshed.
        _changed();
    }
}
