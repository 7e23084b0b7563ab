/*
 * Turns one passage and the day's record into a card. The header gives the question range, the
 * first question's type, the solve time or word count, and the passage's first words. Below it are
 * four rows: word, syntax, translate and read. Each row's state comes from three checks: whether
 * the record has a step for this passage, whether that step is the day's next one, and whether the
 * activity can open. MockStepRow holds a row and derives its flags from a state string. A
 * non-empty card lock text replaces all rows with muted ones that have no commands.
 */
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>
/// 지문 카드 — 그 지문에서 하는 일이 네 줄로 이어진 표. ②단어(이 지문 어휘 연습→시험)
/// ③구문(준비 중) ④해석 ⑤읽기(시간 재 다시 읽기, 끝).
/// 상태 원칙: 단어·해석은 채점된 기록이 점수가 되고, 읽기는 걸린 시간과 분당 단어 수가 남는다.
/// </summary>
public sealed class MockPassageCard
{
    /// <summary>
    /// nextStep is a step code only when this passage holds the day's next activity. lockText
    /// becomes the reason shown on locked rows.
    /// </summary>
    public MockPassageCard(MocktestPassage p, MocktestDayRecord? record, bool testDone, string? nextStep, string lockText = "", Func<string, Task>? open = null, string? cardLockText = null)
    {
        CardLockText = cardLockText ?? "";
        // Only the first question sets TypeText; a passage with no questions gets an empty type.
        var q = p.Questions.FirstOrDefault();
        NoText = NoTextOf(p);
        TypeText = q?.TypeTitle ?? "";
        // 지문별 풀이 시간 합. 기록이 없으면 0.
        var solveSec = record is null ? 0 : record.Questions.Where(x => x.PassageId == p.PassageId).Sum(x => x.SolveSec);
        // After the test the meta line shows this passage's solve time; before it, the word count.
        MetaText = testDone ? $"시험 {MockClock.Short(solveSec)}" : $"{p.WordCount} words";
        LeadText = Lead(p.Text);
        // If the record has several rows for the same code, only the first one is used.
        var read = record?.Steps.FirstOrDefault(s => s.PassageId == p.PassageId && s.StepCode == "READ");
        var word = record?.Steps.FirstOrDefault(s => s.PassageId == p.PassageId && s.StepCode == "WORD");
        var trans = record?.Steps.FirstOrDefault(s => s.PassageId == p.PassageId && s.StepCode == "TRANSLATE");
        var wordName = ModuleCatalog.Label("WORD");
        var gradeSub = $"이 지문 단어 {p.Words.Count}개 · 연습 → 시험";
        var readNext = nextStep == "READ";
        // A locked card returns here, so no commands are created and the rows cannot open.
        if (IsLocked)
        {
            Steps = new[] { MockStepRow.Muted("2", wordName), MockStepRow.Muted("3", ModuleCatalog.Label("SYNTAX")), MockStepRow.Muted("4", "해석"), MockStepRow.Muted("5", "읽기") };
            return;
        }
        // With no open callback these stay null, and every row's CanOpen becomes false.
        var atWord = open is null ? null : new RelayCommand(async () => await open("WORD"));
        var atRead = open is null ? null : new RelayCommand(async () => await open("READ"));
        var atTrans = open is null ? null : new RelayCommand(async () => await open("TRANSLATE"));
        var transSub = $"문장 {p.Sentences.Count}개 · 끝에 문제 정답";
        // A recorded step gives Done and stays openable, with a null best score shown as 0. The
        // day's next step gives Next, any other step gives Locked, and an activity that cannot
        // open gives Soon. Syntax is always Soon.
        Steps = new[]
        {
            LibraryMockWordsViewModel.CanOpen(p)
                ? word is null
                    ? nextStep == "WORD" ? MockStepRow.Next("2", wordName, gradeSub, atWord) : MockStepRow.Locked("2", wordName, lockText)
                    : MockStepRow.Done("2", wordName, $"단어 {p.Words.Count}개 · 시험 {LibraryBookStartViewModel.PointText(word.BestScore.GetValueOrDefault())}", atWord)
                : MockStepRow.Soon("2", wordName, "이 지문에서 모를 낱말"),
            MockStepRow.Soon("3", ModuleCatalog.Label("SYNTAX"), "아직 안 배운 구조 끊어 읽기"),
            LibraryMockTranslateViewModel.CanOpen(p)
                ? trans is null
                    ? nextStep == "TRANSLATE" ? MockStepRow.Next("4", "해석", transSub, atTrans) : MockStepRow.Locked("4", "해석", lockText)
                    : MockStepRow.Done("4", "해석", $"문장 {p.Sentences.Count}개 · {LibraryBookStartViewModel.PointText(trans.BestScore.GetValueOrDefault())}", atTrans)
                : MockStepRow.Soon("4", "해석", transSub),
            // 읽기는 채점이 없어 시간을 재며 다시 읽고, 걸린 시간과 분당 단어 수를 남긴다.
            read is null
                ? readNext
                    ? MockStepRow.Next("5", "읽기", $"{p.WordCount}단어 · 시간 재며 다시 읽기", atRead)
                    : MockStepRow.Locked("5", "읽기", lockText)
                : MockStepRow.Done("5", "읽기", $"{MockClock.Short(read.ReadSec.GetValueOrDefault())} · 분당 {read.Wpm.GetValueOrDefault()}단어", atRead),
        };
    }

    /// <summary>
    /// For example, QueFrom 41 and QueTo 42 give "41~42번"; equal values give "41번".
    /// </summary>
    public static string NoTextOf(MocktestPassage p) => p.QueFrom == p.QueTo ? $"{p.QueFrom}번" : $"{p.QueFrom}~{p.QueTo}번";

    /// <summary>지문 제목 대용 — 앞 여섯 낱말.</summary>
    private static string Lead(string text)
    {
        // Empty pieces from repeated spaces are dropped. Six words or fewer return the text
        // untouched; for example, ten words become the first six joined by single spaces plus "…".
        var w = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return w.Length <= 6 ? text : string.Join(' ', w.Take(6)) + "…";
    }

    public string NoText { get; }
    /// <summary>첫 문제 유형.</summary>
    public string TypeText { get; }

    public string MetaText { get; }
    public string LeadText { get; }

    public IReadOnlyList<MockStepRow> Steps { get; }
    /// <summary>지문 카드를 통째로 가릴 때의 한 줄 — 지문별 줄(<see cref="MockStepRow.Sub"/>)과 다른 것.</summary>
    public string CardLockText { get; }

    /// <summary>
    /// This depends only on the card lock text, which the constructor checks before building any
    /// rows.
    /// </summary>
    public bool IsLocked => CardLockText.Length > 0;
}

/// <summary>한 활동의 한 줄 — 번호 · 이름 · 상태.</summary>
public sealed class MockStepRow
{
    /// <summary>
    /// Private, so rows come only from the factories below, which fix the state strings the flags
    /// compare against.
    /// </summary>
    private MockStepRow(string no, string name, string sub, string state, System.Windows.Input.ICommand? open = null)
    {
        No = no; Name = name; Sub = sub; State = state; OpenCommand = open;
    }

    /// <summary>
    /// Soon rows add "준비 중" to the sub text and never carry a command.
    /// </summary>
    public static MockStepRow Soon(string no, string name, string sub) => new(no, name, sub + " · 준비 중", "Soon");
    public static MockStepRow Muted(string no, string name) => new(no, name, "", "Muted");
    public static MockStepRow Locked(string no, string name, string why) => new(no, name, why, "Locked");
    public static MockStepRow Next(string no, string name, string sub, System.Windows.Input.ICommand? open = null) => new(no, name, sub, "Next", open);
    public static MockStepRow Done(string no, string name, string sub, System.Windows.Input.ICommand? open = null) => new(no, name, sub, "Done", open);
    public System.Windows.Input.ICommand? OpenCommand { get; }
    public bool CanOpen => OpenCommand is not null;
    public string No { get; }
    public string Name { get; }
    public string Sub { get; }
    public string State { get; }
    public bool IsNext => State == "Next";
    public bool IsDone => State == "Done";
    /// <summary>
    /// Soon and Muted count as locked too. CanOpen depends only on the command, not on the state.
    /// </summary>
    public bool IsLocked => State is "Locked" or "Soon" or "Muted";
}
