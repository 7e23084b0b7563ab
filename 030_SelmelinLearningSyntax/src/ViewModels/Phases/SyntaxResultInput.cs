/*
 * Holds the data for the grading and result screens. SyntaxResultInput carries one sentence's
 * source texts, tag, list type and judged result. SyntaxResultLine is a bindable row that pairs
 * answer cells with the student's cells, compares the form answer and derives pass marks from two
 * correctness flags and a score. SyntaxResultCell and SyntaxResultKorCell each describe one syntax
 * cell or one Korean chunk comparison. Only IsOpen and IsShown go through SetProperty, so only
 * those two refresh the view after they change.
 */
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>채점용 입력</summary>
public class SyntaxResultInput
{
    public int SentenceId
    {
        get; set;
    }
    public int StepType
    {
        get; set;
    }
    public string EngText
    {
        get; set;
    } = "";
    public string EngChunk
    {
        get; set;
    } = "";
    public string KorChunk
    {
        get; set;
    } = "";
    public string SyntaxChunk
    {
        get; set;
    } = "";
    public string TagCode
    {
        get; set;
    } = "";
    public string ListType
    {
        // Defaults to "-" rather than an empty string.
        get; set;
    } = "-";
    public SyntaxSessionService.SyntaxSentenceResult Result
    {
        get; set;
    } = new();
}

/// <summary>결과 화면에서 문장 한 줄을 나타내는 ViewModel</summary>
public class SyntaxResultLine : BaseViewModel
{
    public int Number
    {
        get; set;
    }
    public bool HasForm
    {
        get; set;
    }
    public string EngText
    {
        get; set;
    } = "";
    public List<SyntaxResultCell> AnswerCells
    {
        get; set;
    } = [];
    public List<SyntaxResultCell> MineCells
    {
        get; set;
    } = [];
    public string FormAnswer
    {
        get; set;
    } = "";
    public string FormMine
    {
        get; set;
    } = "";
    public bool IsFormCorrect
    {
        get; set;
    } = true;
    public List<string> Notes
    {
        get; set;
    } = [];

    public bool SyntaxCorrect
    {
        get; set;
    }

    public bool KorCorrect
    {
        get; set;
    }

    /// <summary>
    /// A line counts as correct only when both the syntax flag and the Korean flag are true.
    /// </summary>
    public bool IsCorrect => SyntaxCorrect && KorCorrect;

    public string SyntaxMark => SyntaxCorrect ? "✓" : "✗";

    public string KorMark => KorCorrect ? "✓" : "✗";

    public List<SyntaxResultKorCell> KorCells
    {
        get; set;
    } = [];

    /// <summary>
    /// IsPass multiplies this by 10 and compares the result with 80. A Score of 8 gives 80 and
    /// passes, while 7.9 gives 79 and fails.
    /// </summary>
    public double Score
    {
        get; set;
    }

    /// <summary>PASS 여부: 80% 이상</summary>
    public bool IsPass => Score * 10 >= 80;

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    private bool _isShown = true;
    public bool IsShown
    {
        get => _isShown;
        set => SetProperty(ref _isShown, value);
    }

    private RelayCommand? _toggleCommand;
    /// <summary>
    /// The command is created on first access and then reused. Each run flips IsOpen, which raises
    /// a change notification.
    /// </summary>
    public RelayCommand ToggleCommand => _toggleCommand ??= new RelayCommand(() => IsOpen = !IsOpen);
}

public class SyntaxResultCell
{
    public string Words { get; set; } = "";
    public string Code { get; set; } = "";
    public string Symbol { get; set; } = "";
    public bool IsPlain { get; set; }
    public bool IsWrong { get; set; }
    public bool IsFirst { get; set; }
}

public class SyntaxResultKorCell
{
    public bool IsCorrect { get; set; }
    public string Answer { get; set; } = "";
    public string Mine { get; set; } = "";
    /// <summary>
    /// The mark is derived from IsCorrect, so it follows that flag.
    /// </summary>
    public string Mark => IsCorrect ? "✓" : "✗";
}
