/*
 * Builds the screen state for one mock-test day: the title, the exam source line, counts, the test
 * result pill, one card per passage and the main button. NextActivity picks the single next step
 * for the day. It walks the passages in order and, inside each one, goes word, then translate,
 * then read. That step is passed into the cards, so only one row is offered as next, and every
 * passage after it is locked behind the one before. The next step is worked out only once the test
 * is done. The go, exit and points callbacks are wrapped as commands.
 */
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>
/// 회차 = 지문 묶음·날짜 아님. 카드당 출제번호·유형·분량·걸린 시간 한 줄.
/// </summary>
public sealed class LibraryMockDayViewModel : BaseViewModel
{
    /// <summary>
    /// open receives the passage index and a step code; points, when given, turns the finished-day
    /// button into a dashboard link and shows the points command.
    /// </summary>
    public LibraryMockDayViewModel(
        MocktestDayPackage day,
        MocktestDayRecord? record,
        Func<Task> go,
        Action exit,
        Func<int, string, Task>? open = null,
        Func<Task>? points = null, int inning = 1)
    {
        Inning = inning;
        TitleText = $"Level {day.LevelNo} · 제 {day.DayNo} 회";
        // One distinct exam title shows that title; several show their count instead. For example,
        // three passages from two exams give "…2회차에서". nos joins every question number across all
        // passages.
        var exams = day.Passages.Select(p => p.ExamTitle).Distinct().ToList();
        var nos = string.Join(" · ", day.Passages.SelectMany(p => p.Questions).Select(q => q.QueNo));
        SourceText = exams.Count == 1
            ? $"{exams[0]}\n{nos}번"
            : $"고1 전국연합학력평가 {exams.Count}회차에서\n{nos}번";
        PassageCountText = day.Passages.Count.ToString();
        WordCountText = day.Passages.Sum(p => p.WordCount).ToString();
        // A null record or a TestDone that is not true counts as not done, so the later record!
        // uses only run when a record exists.
        var testDone = record?.TestDone == true;
        TestText = testDone ? LibraryBookStartViewModel.PointText(record!.TestScore!.Value) : "—";
        TestDone = testDone;
        TestPillText = testDone
            ? TestText + " · " + MockClock.Short(record!.TestSec) + (inning > 1 ? $" · {1}회차 시험" : "")
            : "지금 할 것";
        var typeNos = string.Join(" · ", day.Passages.SelectMany(p => p.Questions)
            .Select(q => $"{q.QueNo}번 {q.TypeTitle}"));
        TestLine = typeNos + " · 도움 없이 처음 보는 지문으로 · 시간을 재요";
        // A null next after the test means every passage has all its steps recorded, which is what
        // makes AllDone true.
        var next = testDone ? NextActivity(day, record!) : null;
        AllDone = testDone && next is null;
        var wordName = ModuleCatalog.Label("WORD");
        // "해석" takes the particle 을; the word and read names take 를.
        var nextHint = next is null ? "시험지를 먼저 풀어요" : ActName(next.Value.step) + (next.Value.step == "TRANSLATE" ? "을" : "를") + " 마치면 열려요";
        // Only the card at the next step's index gets that step. Cards after it get a whole-card
        // lock naming the previous passage; for example, next at index 0 makes card 1 read passage
        // 0's number plus "을 마치면 열려요". Earlier cards stay open.
        Cards = day.Passages.Select((p, i) => new MockPassageCard(p, record, testDone,
            next is { } n && n.passageIndex == i ? n.step : null,
            nextHint,
            open is null ? null : step => open(i, step),
            next is { } nn && i > nn.passageIndex ? MockPassageCard.NoTextOf(day.Passages[i - 1]) + "을 마치면 열려요" : null)).ToList();
        GoText = !testDone ? "시험 시작"
            : AllDone ? (points is null ? "학습 마치기" : "대시보드 →")
            : "다음 학습";
        GoCommand = new RelayCommand(async () => await go());
        ExitCommand = new RelayCommand(exit);
        ShowPoints = AllDone && points is not null;
        // The command is built even without a points callback and then does nothing; ShowPoints
        // keeps it hidden in that case.
        PointsCommand = new RelayCommand(async () => { if (points is not null) await points(); });

        string ActName(string code) => code switch
        {
            "WORD" => wordName,
            "TRANSLATE" => "해석",
            _ => "읽기",
        };
    }

    public int Inning { get; }
    public string InningText => Inning <= 1 ? "" : $"{Inning}회차 · 단어 → 해석 → 읽기";
    public bool ShowInning => Inning > 1;
    public bool ShowPoints { get; }
    public System.Windows.Input.ICommand PointsCommand { get; }

    internal static bool HasRead(MocktestDayRecord record, long passageId) =>
        record.Steps.Any(s => s.PassageId == passageId && s.StepCode == "READ");

    /// <summary>
    /// Any step row for this passage and code counts, whatever its score.
    /// </summary>
    internal static bool HasStep(MocktestDayRecord record, long passageId, string stepCode) =>
        record.Steps.Any(s => s.PassageId == passageId && s.StepCode == stepCode);

    /// <summary>다음으로 할 것: 그 지문에 열리는 활동을 단어→해석→읽기 순으로.</summary>
    public static (int passageIndex, string step)? NextActivity(MocktestDayPackage day, MocktestDayRecord record)
    {
        // For example, if passage 0 is fully recorded and passage 1 has no WORD row while its
        // words can open, the result is (1, "WORD"). Word and translate are skipped when they
        // cannot open, but READ is needed for every passage.
        for (var i = 0; i < day.Passages.Count; i++)
        {
            var p = day.Passages[i];
            if (LibraryMockWordsViewModel.CanOpen(p) && !HasStep(record, p.PassageId, "WORD")) return (i, "WORD");
            if (LibraryMockTranslateViewModel.CanOpen(p) && !HasStep(record, p.PassageId, "TRANSLATE")) return (i, "TRANSLATE");
            if (!HasRead(record, p.PassageId)) return (i, "READ");
        }
        return null;
    }

    public string TitleText { get; }
    public string SourceText { get; }
    public string PassageCountText { get; }
    public string WordCountText { get; }
    public string TestText { get; }
    public bool TestDone { get; }
    public bool TestNotDone => !TestDone;
    public string TestPillText { get; }
    public string TestLine { get; }
    public bool AllDone { get; }
    public IReadOnlyList<MockPassageCard> Cards { get; }
    public string GoText { get; }
    public System.Windows.Input.ICommand GoCommand { get; }
    public System.Windows.Input.ICommand ExitCommand { get; }
}
