using System.Windows.Input;

namespace Selmelin.Learning.Kit.Controls;

/// <summary>도입 화면의 유닛 한 줄.</summary>
public sealed record IntroUnitItem(string Label, string Title, IntroUnitState State, ICommand Command, int DoneSteps)
{
    public string? SideText { get; init; }
    public string? SideIcon { get; init; }
    public ICommand? SideCommand { get; init; }
}

/// <summary>도입 화면 맨 위에 따로 놓이는 카드.</summary>
public sealed record IntroLeadItem(string Title, string CountText, bool IsDone, string ButtonText, ICommand Command);
