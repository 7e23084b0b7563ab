/*
 * Builds the mock-exam intro list: each unit becomes an item labelled with its day number and a
 * start command that passes that day number to onStart, while the exit command calls the exit
 * callback.
 */
using System.Windows.Input;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>모의고사 도입부의 회차 하나.</summary>
public readonly record struct MockIntroUnit(int DayNo, string Title, IntroUnitState State, int DoneSteps);

/// <summary>모의고사 도입부 — 회차별 Unit 목록.</summary>
public sealed class LibraryMockIntroViewModel : BaseViewModel
{
    public LibraryMockIntroViewModel(
        IReadOnlyList<MockIntroUnit> units,
        Action<int> onStart,
        Action exit)
    {
        // Each lambda captures its own unit, so every start command reports that unit's DayNo.
        Units = units.Select(u => new IntroUnitItem(
            $"Unit {u.DayNo}",
            u.Title,
            u.State,
            new RelayCommand(() => onStart(u.DayNo)),
            u.DoneSteps))
            .ToList();
        ExitCommand = new RelayCommand(exit);
    }

    /// <summary>헤더에 보일 글 — 만드는 쪽이 init으로 정한다.</summary>
    public string HeaderText { get; init; } = "";

    public IReadOnlyList<IntroUnitItem> Units { get; }
    public ICommand ExitCommand { get; }
}
