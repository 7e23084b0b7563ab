/*
 * Turns per-sentence grading results into what a syntax-lesson result screen shows: a final score
 * ring, pass flags, exam and review score breakdowns, and one card per sentence. The constructor
 * sorts inputs into exam and review lines, using BuildLine to build each card's answer chunks, the
 * student's chunks, error notes and Korean translation cells. It also builds a color legend from
 * the roles that appear in the answers. Afterwards the only state that changes is the wrong-only
 * filter. The commands toggle it, and ApplyFilter updates each line's IsShown and the section
 * visibility flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

public class SyntaxResultViewModel : BaseViewModel
{
    #region Header + 질문/되문기

    public string UnitTitle { get; }
    public int FinalScore { get; }

    /// <summary>
    /// A final score of exactly 80 passes, and so does any score above it.
    /// </summary>
    public bool IsFinalPass => FinalScore >= 80;
    /// <summary>
    /// The dash length grows with the clamped final score and the gap is a fixed 100, for example a
    /// score of 80 gives a first entry of 10π·0.8 ≈ 25.13.
    /// </summary>
    public System.Windows.Media.DoubleCollection RingDash { get; }

    public double ExamScore { get; }
    public double ReviewScore { get; }
    public bool HasReview { get; }

    #endregion

    #region Cell

    public List<SyntaxResultLine> ExamLines { get; } = new();
    public List<SyntaxResultLine> ReviewLines { get; } = new();
    public string ReviewTileText => $"복습 {ReviewLines.Count}문장";

    #endregion

    #region KaTeX 색 칸(세로 칸 가로 Cell)

    public List<SyntaxResultCell> Legend { get; }
    public string ExamCountText => $"시험 {ExamLines.Count}문장";
    public string ReviewSectionText => $"복습 {ReviewLines.Count}문장 · 앞 칸에서 배운 구문";

    #endregion

    #region 가로포맷 1: 성분/되문기/방구

    public double SyntaxScore { get; }
    public double KorScore { get; }
    public double SyntaxRatio => SyntaxScore / 100d;
    public double KorRatio => KorScore / 100d;
    public bool IsSyntaxPass => SyntaxScore >= 80d;
    public bool IsKorPass => KorScore >= 80d;

    /// <summary>
    /// This is the same list object as ExamLines, not a copy, so it always shows every exam
    /// sentence whatever the filter is.
    /// </summary>
    public List<SyntaxResultLine> ExamDots => ExamLines;
    public string ExamCorrectText => $"· {ExamLines.Count(l => l.IsCorrect)}문장 다 맞음";

    #endregion

    #region 필터

    bool _showWrongOnly;
    public bool ShowWrongOnly
    {
        get => _showWrongOnly;
        // The setter is private and only the two filter commands change the value, so every change
        // goes through ApplyFilter.
        private set
        {
            // An unchanged value returns early, so no property change is raised and the filter is
            // not re-run.
            if (_showWrongOnly == value) return;
            SetProperty(ref _showWrongOnly, value);
            ApplyFilter();
        }
    }
    public string AllCountText => $"전체 {ExamLines.Count + ReviewLines.Count}";
    public string WrongCountText => $"틀린 것 {(ExamLines.Concat(ReviewLines)).Count(l => !l.IsCorrect)}";
    /// <summary>
    /// Exam and review lines are checked together, so one wrong review sentence makes this true.
    /// </summary>
    public bool HasWrong => (ExamLines.Concat(ReviewLines)).Any(l => !l.IsCorrect);
    /// <summary>
    /// Both section flags stay false when there is no review, even if lines are visible.
    /// </summary>
    public bool IsExamSectionShown => HasReview && ExamLines.Any(l => l.IsShown);
    public bool IsReviewSectionShown => HasReview && ReviewLines.Any(l => l.IsShown);
    public bool IsAllEmptyNote => ShowWrongOnly && !HasWrong;
    #endregion

    #region Commands

    public RelayCommand ShowAllCommand { get; }
    public RelayCommand ShowWrongCommand { get; }
    public RelayCommand CloseCommand { get; }
    public System.Action? OnCloseRequested { get; set; }

    #endregion

    #region 초기화

    /// <summary>
    /// Inputs with StepType 2 are review sentences and all others are exam sentences. Each group is
    /// numbered from 1 in input order.
    /// </summary>
    public SyntaxResultViewModel(string unitTitle,
        List<SyntaxResultInput> inputs, double scoreFirst, double? scoreReview, double scoreFinal)
    {
        UnitTitle = unitTitle;
        ExamScore = scoreFirst;
        // A review score alone does not turn on the review parts; at least one input must also be
        // a review step.
        HasReview = scoreReview != null && inputs.Any(i => i.StepType == 2);
        ReviewScore = scoreReview ?? 0;
        FinalScore = (int)Math.Round(scoreFinal);

        int examNo = 0, reviewNo = 0;
        var syntaxResults = new List<SyntaxSessionService.SyntaxSentenceResult>();
        foreach (var input in inputs)
        {
            bool isReview = input.StepType == 2;
            var line = BuildLine(isReview ? ++reviewNo : ++examNo, input);
            (isReview ? ReviewLines : ExamLines).Add(line);
            // Only exam results are gathered, so the SyntaxScore and KorScore averages below
            // ignore review sentences.
            if (!isReview) syntaxResults.Add(input.Result);
        }

        // 시험 문장만 평균해 백분율로.
        SyntaxScore = syntaxResults.Count > 0 ? syntaxResults.Average(r => r.ScoreRatio) * 100d : 0d;
        // With no exam sentences both scores are 0 rather than an average over an empty set.
        KorScore = syntaxResults.Count > 0 ? syntaxResults.Average(r => r.KorScoreRatio) * 100d : 0d;

        var dash = new System.Windows.Media.DoubleCollection();
        dash.Add(10 * System.Math.PI * System.Math.Clamp(FinalScore, 0, 100) / 100d);
        dash.Add(100);
        RingDash = dash;

        // The legend is built from every line, so roles that appear only in review answers still
        // get a cell.
        Legend = BuildLegend(ExamLines.Concat(ReviewLines));

        // Wrong sentences start expanded and correct ones start collapsed.
        foreach (var l in ExamLines.Concat(ReviewLines).Where(l => !l.IsCorrect)) l.IsOpen = true;

        ShowAllCommand = new(() => ShowWrongOnly = false);
        ShowWrongCommand = new(() => ShowWrongOnly = true);
        CloseCommand = new(() => OnCloseRequested?.Invoke());

        // This first call sets IsShown on every line, because the field defaults to showing all.
        ApplyFilter();
    }

    void ApplyFilter()
    {
        foreach (var line in ExamLines.Concat(ReviewLines))
            line.IsShown = !ShowWrongOnly || !line.IsCorrect;
        // The section and empty-note flags are computed from IsShown and ShowWrongOnly, so they
        // are raised by hand after each pass.
        OnPropertyChanged(nameof(IsExamSectionShown));
        OnPropertyChanged(nameof(IsReviewSectionShown));
        OnPropertyChanged(nameof(IsAllEmptyNote));
    }

    static readonly string[] RoleOrder = { "S", "V", "O", "SC", "OC", "M" };
    /// <summary>
    /// Empty codes and any code not listed in RoleOrder are left out. An "F" cell is added last
    /// when at least one line has a sentence form.
    /// </summary>
    static List<SyntaxResultCell> BuildLegend(IEnumerable<SyntaxResultLine> lines)
    {
        var all = lines.ToList();
        var used = all.SelectMany(l => l.AnswerCells).Select(c => c.Code)
            .Where(c => c.Length > 0).ToHashSet();

        // 칸: 정답에 쓰인 성분만, 칸 차례(S·V·O·SC·OC·M).
        var cells = RoleOrder.Where(used.Contains)
            .Select(c => new SyntaxResultCell { Code = c, Words = SyntaxSessionService.RoleName(c) + " " + c })
            .ToList();

        // 문장형태가 있으면 끝에 한 칸.
        if (all.Any(l => l.HasForm))
            cells.Add(new SyntaxResultCell { Code = "F", Words = SyntaxSessionService.RoleName("F") });
        return cells;
    }

    /// <summary>
    /// Word indices everywhere refer to EngChunk split on slashes and then on spaces. For example,
    /// "I / love you" gives the words I, love and you at indices 0 to 2.
    /// </summary>
    public static SyntaxResultLine BuildLine(int number, SyntaxResultInput input)
    {
        var r = input.Result;
        var words = SplitSlash(input.EngChunk).SelectMany(c => c.Split(' ',
            StringSplitOptions.RemoveEmptyEntries)).ToArray();

        /* 정답: 채점 결과(ChunkResults), 없으면 책의 구문 값. */
        var realAnswers = r.ChunkResults.Count > 0
            ? r.ChunkResults.OrderBy(c => c.ChunkIdx)
                .Select(c => (idx: c.AnswerWordIndices.OrderBy(i => i).ToArray(), code: c.AnswerCode, kind: c.AnswerKind))
                .ToList()
            : AnswersFromBook(input);

        // Words that no answer chunk covers (lead) are shown as plain cells, and they are not
        // counted against the student.
        var covered = realAnswers.SelectMany(a => a.idx).ToHashSet();
        var lead = Enumerable.Range(0, words.Length).Where(i => !covered.Contains(i)).ToHashSet();

        // Indices past the end of the word array are skipped, so a bad index drops a word instead
        // of throwing.
        string wordsOf(IEnumerable<int> idx) => string.Join(" ",
            idx.OrderBy(i => i).Where(i => i < words.Length).Select(i => words[i]));

        // Each cell is keyed by its first word index and then sorted, so chunks and plain words
        // appear in sentence order.
        var ansTimeline = new List<(int First, SyntaxResultCell Cell)>();
        foreach (var a in realAnswers.Where(a => a.idx.Length > 0))
            ansTimeline.Add((a.idx[0], new SyntaxResultCell
            {
                Words = wordsOf(a.idx),
                Code = a.code,
                Symbol = SyntaxChunkKind.Symbol(a.code, a.kind)
            }));
        foreach (var i in lead)
            ansTimeline.Add((i, new SyntaxResultCell { Words = words[i], IsPlain = true }));
        var answerCells = ansTimeline.OrderBy(x => x.First).Select(x => x.Cell).ToList();

        /* 내 것: 기록된 성분 모음(StudentChunks), 없으면 채점 결과의 학생 쪽. */
        var mineSegs = r.StudentChunks.Count > 0
            ? r.StudentChunks.Select((s, j) => (
                idx: s.WordIndices.OrderBy(i => i).ToArray(),
                code: s.ComponentCode, kind: s.Kind,
                res: r.ChunkResults.FirstOrDefault(c => c.StudentChunkIdx == j))).ToList()
            : r.ChunkResults.Where(c => c.StudentWordIndices.Length > 0)
                .Select(c => (idx: c.StudentWordIndices.OrderBy(i => i).ToArray(), code: c.StudentCode ?? "",
                    kind: c.StudentKind, res: (SyntaxSessionService.SyntaxChunkResult?)c)).ToList();

        var notes = new List<string>();
        var mineTimeline = new List<(int First, SyntaxResultCell Cell)>();
        // When a student chunk is matched to a result, the result's StudentChunkIdx must equal
        // that chunk's position j in StudentChunks. A chunk with no match has a null res.
        foreach (var s in mineSegs.Where(s => s.idx.Length > 0).OrderBy(s => s.idx[0]))
        {
            // Only words that belong to some answer chunk count. A chunk made only of lead words
            // is never marked wrong.
            var core = s.idx.Where(i => !lead.Contains(i)).ToArray();
            string words0 = wordsOf(s.idx);
            bool wrong;
            if (core.Length == 0)
                wrong = false;
            else if (s.res == null)
            {
                // 끊는 자리만 틀림.
                wrong = true;
                // The note lists every answer chunk that shares a word with the student's chunk,
                // joined with " / ".
                notes.Add($"「{words0}」 — 끊는 자리가 달라요 (정답 {
                    string.Join(" / ", realAnswers.Where(a => a.idx.Any(core.Contains))
                        .Select(a => wordsOf(a.idx)))})");
            }
            else if (s.res.IsCorrect)
                wrong = false;
            else if (s.res.AnswerCode != s.code)
            {
                // 성분이 틀림.
                wrong = true;
                // The short form is added in parentheses only when it is not empty.
                string shortAns = SyntaxChunkKind.ShortOf(s.res.AnswerCode, s.res.AnswerKind);
                notes.Add($"「{words0}」 — 고른 성분 {SyntaxSessionService.RoleName(s.code)} · 정답 {
                    SyntaxSessionService.RoleName(s.res.AnswerCode)}{(shortAns.Length > 0 ? "(" + shortAns + ")" : "")}");
            }
            else
            {
                // 성분은 맞고 종류만 틀림.
                wrong = true;
                // An empty kind is shown as "안 고름" (not chosen), in the same way as an unchosen
                // sentence form.
                string mine = s.kind.Length > 0 ? SyntaxChunkKind.LabelOf(s.code, s.kind) : "안 고름";
                notes.Add($"「{words0}」 — 고른 종류 {mine} · 정답 {
                    SyntaxChunkKind.LabelOf(s.res.AnswerCode, s.res.AnswerKind)}");
            }
            mineTimeline.Add((s.idx[0], new SyntaxResultCell
            {
                Words = words0,
                Code = s.code,
                Symbol = s.code.Length > 0 ? SyntaxChunkKind.Symbol(s.code, s.kind) : "",
                IsWrong = wrong
            }));
        }
        // No extra sort is needed here because the loop already visited segments by their first
        // word index.
        var mineCells = mineTimeline.Select(x => x.Cell).ToList();

        /* 문장형태가 맞지 않으면 Notes 에 남김. */
        bool formTest = r.AnswerForm != null;
        string formAnswer = formTest ? SyntaxSentenceForm.LabelOf(r.AnswerForm!) : "";
        string formMine = r.StudentForm != null ? SyntaxSentenceForm.LabelOf(r.StudentForm) : "안 고름";
        // A note is added unless FormCorrect is true, so a null result is noted. IsFormCorrect
        // below treats null as correct, though.
        if (formTest && r.FormCorrect != true) notes.Add($"문장형태 — 고른 것 {formMine} · 정답 {formAnswer}");

        /* 한글 해석: 정답 칸과 입력을 칸마다 짝지음. */
        var korAns = SplitSlash(input.KorChunk);
        var korCells = new List<SyntaxResultKorCell>();
        // The row count is the larger of the answer count and the result count, so extra answers
        // or extra inputs still get a row.
        for (int i = 0; i < Math.Max(korAns.Length, r.KorChunkResults.Count); i++)
        {
            // Rows are matched by ChunkIdx. A row with no result shows "—" and is marked
            // incorrect.
            var k = r.KorChunkResults.FirstOrDefault(c => c.ChunkIdx == i);
            string mine = (k?.StudentInput ?? "").Trim();
            korCells.Add(new SyntaxResultKorCell
            {
                Answer = i < korAns.Length ? korAns[i].TrimEnd('.') : "",
                Mine = mine.Length > 0 ? mine : "—",
                IsCorrect = k?.IsCorrect ?? false
            });
        }

        // IsFirst marks only the first cell of each row. An empty row has no first cell.
        for (int i = 0; i < answerCells.Count; i++) answerCells[i].IsFirst = i == 0;
        for (int i = 0; i < mineCells.Count; i++) mineCells[i].IsFirst = i == 0;

        // A sentence counts as correct only at a full ratio of 1 or more, so 0.99 is wrong.
        bool sentenceCorrect = r.ScoreRatio >= 1d, korCorrect = r.KorScoreRatio >= 1d;
        // Score is on a 10-point scale, for example a CombinedScoreRatio of 0.75 gives 7.5.
        return new SyntaxResultLine
        {
            Number = number, EngText = input.EngText,
            AnswerCells = answerCells, MineCells = mineCells,
            HasForm = formTest, FormAnswer = formAnswer, FormMine = formMine,
            IsFormCorrect = r.FormCorrect != false,
            SyntaxCorrect = sentenceCorrect, KorCorrect = korCorrect,
            Score = r.CombinedScoreRatio * 10d,
            Notes = notes, KorCells = korCells
        };
    }

    /// <summary>
    /// This fallback is used when there are no graded chunks. Each slash segment takes the next run
    /// of word indices, and codes are paired with segments by position.
    /// </summary>
    static List<(int[] idx, string code, string kind)> AnswersFromBook(SyntaxResultInput input)
    {
        var engSegs = SplitSlash(input.EngChunk);
        var codeSegs = SplitSlash(input.SyntaxChunk);
        var list = new List<(int[], string, string)>(); int cursor = 0;
        for (int i = 0; i < engSegs.Length; i++)
        {
            int n = engSegs[i].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // For example, with "I / love you" and "S / V O", the segments get [0] with code "S"
            // and [1,2] with code "V O". A segment with no code gets "" and kind is always empty.
            list.Add((Enumerable.Range(cursor, n).ToArray(), i < codeSegs.Length ? codeSegs[i] : "", ""));
            cursor += n;
        }
        return list;
    }

    /// <summary>
    /// Null or blank input gives an empty array. Pieces are trimmed and empty ones dropped, so " a
    /// / / b " gives ["a","b"].
    /// </summary>
    static string[] SplitSlash(string? s)
        => string.IsNullOrWhiteSpace(s)
            ? System.Array.Empty<string>()
            : s.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
    #endregion
}
