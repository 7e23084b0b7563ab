/*
 * Display data for a classroom expression-picking screen: pick items with init-only expression
 * fields and a change-notifying selection flag, numbered on/off practice dots, and picked slots
 * that may be empty.
 */
using System.Windows.Input;
using Selmelin.Learning.Kit;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Classroom;

/// <summary>교실 표현 고르기 화면의 항목</summary>
public class ClassroomPickItem : BaseViewModel
{
    public int ExpressionId { get; init; }
    public int OrderNo { get; init; }
    public string Tag { get; init; } = "";
    public string Situation { get; init; } = "";
    public string Meaning { get; init; } = "";
    public string SentenceEn { get; init; } = "";
    public string? AudioUrl { get; init; }
    public bool IsDone { get; init; }
    public string NoText => $"No.{OrderNo}";
    /// <summary>
    /// With OrderNo 3 and Tag "A", this reads "No.3 · A".
    /// </summary>
    public string NoWithTag => $"No.{OrderNo} · {Tag}";
    private bool _isSelected;
    /// <summary>
    /// Only IsSelected raises change notification, so only it refreshes bound views after
    /// construction.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public ICommand? PickCommand { get; set; }
}

public class ClassroomPracticeDot
{
    public int No { get; init; }
    public bool IsOn { get; init; }
}

public class ClassroomPickedSlot
{
    public string NoWithTag { get; init; } = "";
    public string Situation { get; init; } = "";
    public string Meaning { get; init; } = "";
    public int SlotIndex { get; init; }
    public bool IsEmpty { get; init; }
    /// <summary>
    /// Empty slots set neither flag; SlotIndex 0 gives IsFirstSlot, 1 gives IsSecondSlot, and any
    /// other index gives neither.
    /// </summary>
    public bool IsFirstSlot => SlotIndex == 0 && !IsEmpty;
    public bool IsSecondSlot => SlotIndex == 1 && !IsEmpty;
}
