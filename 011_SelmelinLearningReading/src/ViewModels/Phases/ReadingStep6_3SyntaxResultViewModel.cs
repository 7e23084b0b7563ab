/*
 * Builds the result screen for one reading unit's syntax step. The constructor turns each graded
 * sentence input into a display line through BuildLine, putting it in either the exam list or the
 * review list and numbering each list separately. It then averages the exam sentences' syntax and
 * Korean ratios and collects a role legend from both lists. BuildLine turns one sentence into
 * answer cells, the student's cells, mistake notes, Korean cells and compare groups, and uses
 * BuildCompare to lay the answer row and the student's row side by side. When there are no graded
 * chunk results, AnswersFromBook derives the answer row from the '/'-split chunk strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmelin.Learning.Reading.Services;
using Selmelin.WPF.Common.ViewModels.Base;
using static Selmelin.Learning.Reading.Services.ReadingSyntaxRule;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public class ReadingStep6_3SyntaxResultViewModel : BaseViewModel
{
    // OnCloseRequested: View 코드비하인드에서 창 닫기 콜백 설정
    public Action OnCloseRequested { get; set; }

    // ── 표시 데이터 ────────────────────────────
    public string        UnitTitle       { get; }
    public int           FinalScore      { get; }
    /// <summary>
    /// The pass line is the fixed value 80, here and in PassText; for example, FinalScore 72 gives
    /// the text "합격선 80 · 8점 더".
    /// </summary>
    public bool          IsFinalPass     => FinalScore >= 80;
    public string        PassText        => IsFinalPass
        ? $"합격선 {80} 넘음"
        : $"합격선 {80} · {80 - FinalScore}점 더";
    // 구문·한글 점수 — 시험 문장(복습 제외) 점수 평균을 100점 만점으로 돌려 놓은 값
    public double        SyntaxScore     { get; }
    public double        KorScore        { get; }
    /// <summary>
    /// These are the 0–1 fractions of the 0–100 scores, so a SyntaxScore of 75 gives 0.75.
    /// </summary>
    public double        SyntaxRatio     => SyntaxScore / 100.0;
    public double        KorRatio        => KorScore / 100.0;
    // 합격선 80
    public bool          IsSyntaxPass    => SyntaxScore >= 80;
    public bool          IsKorPass       => KorScore    >= 80;
    /// <summary>
    /// Counts exam lines only; review lines never count toward this total.
    /// </summary>
    public int           FullCorrectCount=> ExamLines.Count(l => l.IsCorrect);
    public int           ExamCount       => ExamLines.Count;
    public string        ExamCountText   => $"시험 {ExamLines.Count}문장";
    public List<ReadingSyntaxResultCell> Legend { get; }

    public string ReviewSectionText => $"복습 {ReviewLines.Count}문장 · 앞 칸에서 배운 구문";
    /// <summary>
    /// Both sections follow HasReview, so when there is no review the exam list is shown without a
    /// section header.
    /// </summary>
    public bool   IsExamSectionShown   => HasReview;
    public bool   IsReviewSectionShown => HasReview;
    public double ExamScore      { get; }
    public double ReviewScore    { get; }
    public bool   HasReview      { get; }

    public List<ReadingSyntaxResultLine> ExamLines   { get; } = new();
    public List<ReadingSyntaxResultLine> ReviewLines { get; } = new();

    // RoleOrder: 범례 순서 — 정답 줄에 실제 나온 성분만 늘어놓는다.
    static readonly string[] RoleOrder = new[] { "S", "V", "O", "SC", "OC", "M" };

    // ── 커맨드 ────────────────────────────────
    public RelayCommand CloseCommand { get; }

    /// <summary>
    /// scoreFirst, scoreReview and scoreFinal are stored as given; the exam and review lines are
    /// rebuilt from inputs rather than from these scores.
    /// </summary>
    public ReadingStep6_3SyntaxResultViewModel(
        string unitTitle,
        List<ReadingSyntaxResultInput> inputs,
        double scoreFirst, double? scoreReview, double scoreFinal)
    {
        UnitTitle   = unitTitle;
        ExamScore   = scoreFirst;
        // A review score alone is not enough: at least one input must also be a SyntaxReview step,
        // or the review section stays hidden.
        HasReview   = scoreReview.HasValue && inputs.Any(i => i.StepType == ReadingStep.SyntaxReview);
        ReviewScore = scoreReview ?? 0;
        // Math.Round uses banker's rounding by default, so 79.5 becomes 80 and passes, but 80.5
        // also becomes 80.
        FinalScore  = (int)Math.Round(scoreFinal);

        // Exam and review lines are numbered separately, so inputs exam, review, exam get numbers
        // 1, 1, 2.
        int examNo = 0, reviewNo = 0;
        var syntaxScores = new List<ReadingSyntaxSentenceResult>();
        foreach (var input in inputs)
        {
            bool isReview = input.StepType == ReadingStep.SyntaxReview;
            var line = BuildLine(isReview ? ++reviewNo : ++examNo, input);
            (isReview ? ReviewLines : ExamLines).Add(line);
            // Only exam results feed the averages below; review sentences are shown but do not
            // affect SyntaxScore or KorScore.
            if (!isReview) syntaxScores.Add(input.Result);
        }

        // 구문 점수(SyntaxScore) — 시험 문장의 ScoreRatio 평균을 100점 만점으로 돌려 놓은 값.
        // 한글 점수(KorScore) — 같은 문장들의 KorScoreRatio 평균.
        SyntaxScore = syntaxScores.Count > 0 ? syntaxScores.Average(r => r.ScoreRatio)    * 100 : 0;
        // When no exam inputs exist, both scores are 0 rather than an Average call on an empty
        // list, which would throw.
        KorScore    = syntaxScores.Count > 0 ? syntaxScores.Average(r => r.KorScoreRatio) * 100 : 0;

        // 범례 — 시험·복습 정답 칸에 나온 성분을 함께 모은 뒤 한 번만 만든다.
        Legend = BuildLegend(ExamLines.Concat(ReviewLines));

        // The callback is read when the command runs, so the view may set OnCloseRequested after
        // construction; if it is unset, nothing happens.
        CloseCommand = new RelayCommand(() => OnCloseRequested?.Invoke());
    }

    // BuildLegend: 줄들의 정답 칸에 나온 성분을 RoleOrder 순서로 받아 적는다.
    static List<ReadingSyntaxResultCell> BuildLegend(IEnumerable<ReadingSyntaxResultLine> lines)
    {
        // Blank codes (lead words and uncoded chunks) are dropped, and any code not listed in
        // RoleOrder is left out by the filter on the next line.
        var seen = lines.SelectMany(l => l.AnswerCells).Select(c => c.Code).Where(c => c.Length > 0).ToHashSet();
        return RoleOrder.Where(seen.Contains)
            .Select(c => new ReadingSyntaxResultCell { Code = c, Words = ReadingSyntaxRule.RoleName(c) })
            .ToList();
    }

    /// <summary>줄 하나 — 정답 칸(AnswerCells), 학생 칸(MineCells), 문장형태, 한글 칸(KorCells), 맞대기 묶음(Groups)을 짓는다.
    /// 학생 칸이 틀렸으면 IsWrong을 켜고 메모(Notes)에 끊기·성분·종류 중 무엇이 달랐는지 적는다.</summary>
    public static ReadingSyntaxResultLine BuildLine(int number, ReadingSyntaxResultInput input)
    {
        var r     = input.Result;
        // The sentence is split first on '/' and then on spaces, so word numbers count across
        // chunks: "I / like apples" gives words 0, 1 and 2.
        var words = SplitSlash(input.EngChunk).SelectMany(c => c.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        // Chunk: 단어 번호들을 순서대로 이어 붙인 글
        string Chunk(IEnumerable<int> idx) => string.Join(" ", idx.OrderBy(i => i).Where(i => i < words.Length).Select(i => words[i]));
        // 정답 줄 = 채점 결과(Result.ChunkResults). 없으면 책의 '/' 조각으로 짓는다.
        var answers = r.ChunkResults.Count > 0
            ? r.ChunkResults.OrderBy(c => c.ChunkIdx).Select(c => (idx: c.AnswerWordIndices.OrderBy(i => i).ToArray(), code: c.AnswerCode, kind: c.AnswerKind)).ToList()
            : AnswersFromBook(input);
        // Any word that belongs to no answer chunk becomes a lead word: it is shown as its own
        // plain cell and never counts as wrong.
        var covered = answers.SelectMany(a => a.idx).ToHashSet();
        var lead    = Enumerable.Range(0, words.Length).Where(i => !covered.Contains(i)).ToHashSet(); // 정답 조각 바깥 = 리드. 성분 없는 칸으로 둔다

        var answerChunks = new List<(int from, ReadingSyntaxResultCell cell)>();
        // idx is in ascending order on both paths, so idx[0] is the chunk's first word and gives
        // its sort position.
        foreach (var (idx, code, kind) in answers.Where(a => a.idx.Length > 0))
            answerChunks.Add((idx[0], new ReadingSyntaxResultCell
            {
                Words  = Chunk(idx), Code = code,
                Symbol = ReadingSyntaxChunkKind.Symbol(code, kind),
            }));
        foreach (var i in lead)
            answerChunks.Add((i, new ReadingSyntaxResultCell { Words = words[i], IsPlain = true }));
        // Sorting by first word places lead cells between the answer chunks at their real
        // positions in the sentence.
        var cells = answerChunks.OrderBy(x => x.from).Select(x => x.cell).ToList();

        // 학생 칸 — 학생이 끊은 조각마다 칸 하나. 맞지 않은 칸은 IsWrong.
        var studentChunks = r.StudentChunks.Count > 0
            ? r.StudentChunks.Select((s, j) => (idx: s.WordIndices.OrderBy(i => i).ToArray(), code: s.ComponentCode, kind: s.Kind, chunk: r.ChunkResults.FirstOrDefault(c => c.StudentChunkIdx == j))).ToList()
            : r.ChunkResults.Where(c => c.StudentWordIndices.Length > 0).Select(c => (idx: c.StudentWordIndices.OrderBy(i => i).ToArray(), code: c.StudentCode ?? "", kind: c.StudentKind, chunk: c)).ToList();
        var notes     = new List<string>();
        var mineCells = new List<ReadingSyntaxResultCell>();
        // Empty student chunks are skipped, and the rest are shown in sentence order rather than
        // in the order they were entered.
        foreach (var s in studentChunks.Where(s => s.idx.Length > 0).OrderBy(s => s.idx[0]))
        {
            // A student chunk made only of lead words is marked correct, because lead words have
            // no role to get wrong.
            var core      = s.idx.Where(i => !lead.Contains(i)).ToArray();      // 리드만 담은 칸은 성분과 무관 — 맞음으로 짓는다
            var chunkText = Chunk(s.idx);
            // The checks run in order: lead only, then no matching graded chunk (a wrong cut),
            // then a correct grade, then a wrong role, and finally a right role with the wrong
            // kind.
            bool wrong;
            if (core.Length == 0)
            { wrong = false; } // 리드만
            else if (s.chunk == null)
            { wrong = true; notes.Add($"「{chunkText}」 — 끊는 자리가 달라요 (정답 {string.Join(" / ", answers.Where(a => a.idx.Length > 0).Select(a => Chunk(a.idx)))})"); }
            else if (s.chunk.IsCorrect)
            { wrong = false; }
            else if (s.chunk.AnswerCode != s.code)
            { wrong = true; notes.Add($"「{chunkText}」 — 고른 성분 {ReadingSyntaxRule.RoleName(s.code)} · 정답 {ReadingSyntaxRule.RoleName(s.chunk.AnswerCode)}{(ReadingSyntaxChunkKind.ShortOf(s.chunk.AnswerCode, s.chunk.AnswerKind) is var k && k.Length > 0 ? $"({k})" : "")}"); }
            else
            { wrong = true; notes.Add($"「{chunkText}」 — 고른 종류 {(s.kind.Length > 0 ? ReadingSyntaxChunkKind.LabelOf(s.code, s.kind) : "안 고름")} · 정답 {ReadingSyntaxChunkKind.LabelOf(s.chunk.AnswerCode, s.chunk.AnswerKind)}"); }
            // A cell with no role chosen gets an empty symbol instead of a call to Symbol with a
            // blank code.
            mineCells.Add(new ReadingSyntaxResultCell
            {
                Words   = chunkText,
                Code    = s.code,
                Symbol  = s.code.Length > 0 ? ReadingSyntaxChunkKind.Symbol(s.code, s.kind) : "",
                IsWrong = wrong,
            });
        }

        // 문장형태 — 정답이 있는데 맞히지 못했으면(안 고름 포함) 메모로 알린다.
        if (r.AnswerForm != null) { if (r.FormCorrect != true) notes.Add($"문장형태 — 고른 것 {(r.StudentForm != null ? ReadingSyntaxSentenceForm.LabelOf(r.StudentForm) : "안 고름")} · 정답 {ReadingSyntaxSentenceForm.LabelOf(r.AnswerForm)}"); }
        // The student's form reads "안 고름" when none was chosen; the answer is blank when the
        // sentence has no form to pick.
        var formAnswer = r.AnswerForm != null ? ReadingSyntaxSentenceForm.LabelOf(r.AnswerForm) : "";
        var formMine   = r.StudentForm != null ? ReadingSyntaxSentenceForm.LabelOf(r.StudentForm) : "안 고름";

        // 한글 — 칸마다 정답(KorChunk의 '/' 조각)과 실제로 친 글, 판정을 놓는다.
        var korAnswers = SplitSlash(input.KorChunk);
        var korCells   = new List<ReadingSyntaxResultKorCell>();
        // The loop covers whichever is longer, the answer chunks or the graded Korean results, so
        // an extra input without an answer still appears, with a blank answer.
        for (int i = 0; i < Math.Max(korAnswers.Length, r.KorChunkResults.Count); i++)
        {
            // Results are matched by ChunkIdx, not by position; a chunk with no result shows "—"
            // and counts as wrong.
            var k    = r.KorChunkResults.FirstOrDefault(k => k.ChunkIdx == i);
            var mine = (k?.StudentInput ?? "").Trim();
            korCells.Add(new ReadingSyntaxResultKorCell
            {
                Answer    = i < korAnswers.Length ? korAnswers[i].TrimEnd('.') : "",
                Mine      = mine.Length > 0 ? mine : "—",
                IsCorrect = k?.IsCorrect ?? false,
            });
        }

        // 맨 앞 칸 표시
        for (int i = 0; i < cells.Count;     i++) cells[i].IsFirst     = i == 0;
        // IsFirst lets the view treat the first cell of each row differently, and it is set here
        // after all sorting is done.
        for (int i = 0; i < mineCells.Count; i++) mineCells[i].IsFirst = i == 0;

        // 맞대기 줄 — 정답 줄과 내 줄을 끊은 자리마다 묶어 가로로 붙인다.
        var (groups, cutNotes) = BuildCompare(words.Length, answers, lead, studentChunks.ToList(), korCells, Chunk);

        // IsFormCorrect is true when the sentence has no form answer, so a missing form question
        // never marks the line wrong.
        return new ReadingSyntaxResultLine
        {
            Number      = number,
            EngText     = input.EngText,
            AnswerCells = cells,
            MineCells   = mineCells,
            HasForm     = r.AnswerForm != null,
            FormAnswer  = formAnswer,
            FormMine    = formMine,
            IsFormCorrect = r.AnswerForm == null || r.FormCorrect == true,
            SyntaxCorrect = r.ScoreRatio    >= 1,         // 끊기+성분이 다 맞았는지
            KorCorrect    = r.KorScoreRatio >= 1,         // 한글이 다 맞았는지
            Score       = r.CombinedScoreRatio * 10,
            Notes       = notes,
            KorCells    = korCells,
            Groups      = groups,
            CutNotes    = cutNotes,
        };
    }

    /// <summary>맞대기 줄 — 정답 칸과 내 칸을 조각(piece) 단위로 맞춰 묶음으로 나눈다.
    /// 틀린 내 칸은 겹치는 정답 칸까지 덮는 칸(SynBoxes)으로, 틀린 한글은 KorBoxes로 표시한다.</summary>
    static (List<ReadingSyntaxCompareGroup> groups, List<string> cutNotes) BuildCompare(
        int wordCount,
        List<(int[] idx, string code, string kind)> answers,
        HashSet<int> lead,
        List<(int[] idx, string code, string kind, ReadingSyntaxChunkResult chunk)> students,
        List<ReadingSyntaxResultKorCell> korCells,
        Func<IEnumerable<int>, string> wordsOf)
    {
        var groups = new List<ReadingSyntaxCompareGroup>();
        var cutNotes = new List<string>();
        // With no words there are no pieces to build, so empty lists are returned.
        if (wordCount == 0) return (groups, cutNotes);

        // 끊은 자리 = 정답 조각 시작 + 리드 칸 + 학생 조각 시작, 칸 0 포함
        var aStarts = answers.Where(a => a.idx.Length > 0).Select(a => a.idx.Min()).Concat(lead).Append(0).ToHashSet();
        var sStarts = students.Where(s => s.idx.Length > 0).Select(s => s.idx.Min()).Append(0).ToHashSet();
        // Pieces are the finest common cuts of both rows: with answers [0,1] [2] [3,4] and student
        // chunks [0] [1,2] [3,4], the breaks are 0, 1, 2 and 3.
        var breaks  = aStarts.Union(sStarts).Where(b => b < wordCount).OrderBy(b => b).ToList();
        var pieceOf = new int[wordCount];
        for (int p = 0; p < breaks.Count; p++)
            for (int w = breaks[p]; w < (p + 1 < breaks.Count ? breaks[p + 1] : wordCount); w++) pieceOf[w] = p;

        // 정답 조각 칸(리드 칸 포함)
        var answerCells = new List<ReadingSyntaxCompareAnswer>();
        for (int j = 0; j < answers.Count; j++)
        {
            var a = answers[j];
            if (a.idx.Length == 0) continue;
            var (from, to) = (pieceOf[a.idx.Min()], pieceOf[a.idx.Max()]);
            // Korean cells are paired with answers by position in the answers list, including
            // entries skipped for having no words.
            var kor = j < korCells.Count ? korCells[j] : null;
            answerCells.Add(new ReadingSyntaxCompareAnswer
            {
                From = from, To = to, Code = a.code, RoleName = ReadingSyntaxRule.RoleName(a.code),
                Kind    = ReadingSyntaxChunkKind.ShortOf(a.code, a.kind),
                KorAnswer = kor?.Answer ?? "", KorMine = kor?.Mine ?? "—", KorOk = kor?.IsCorrect ?? false, HasKor = kor != null,
            });
        }
        foreach (var i in lead) answerCells.Add(new ReadingSyntaxCompareAnswer { From = pieceOf[i], To = pieceOf[i], IsPlain = true });

        // 내 줄 칸 — 학생이 끊은 자리마다 칸. 리드만 담은 칸은 맞음으로 그린다
        var studentCells = new List<ReadingSyntaxCompareMine>();
        foreach (var s in students.Where(s => s.idx.Length > 0))
        {
            var core = s.idx.Where(i => !lead.Contains(i)).ToArray(); // 리드 칸 제외
            var (from, to) = (pieceOf[s.idx.Min()], pieceOf[s.idx.Max()]);
            var cell = new ReadingSyntaxCompareMine { From = from, To = to,
                    Code = s.code, RoleName = s.code.Length > 0 ? ReadingSyntaxRule.RoleName(s.code) : "안 고름",
                    Kind = s.code.Length > 0 ? ReadingSyntaxChunkKind.ShortOf(s.code, s.kind) : "",
                    Words = wordsOf(s.idx), CutBefore = !aStarts.Contains(s.idx.Min()) };
            if (core.Length == 0)    { cell.IsLeadOnly = cell.Ok = true; } // 리드만
            else if (s.chunk == null) { cell.IsCut = true;       cell.Chip = "끊기"; }
            else if (s.chunk.IsCorrect)               cell.Ok = true;
            else if (s.chunk.AnswerCode != s.code)    cell.Chip = "성분";
            else                                      { cell.KindWrong = true; cell.Chip = "종류"; }
            studentCells.Add(cell);
        }

        // 틀린 칸 — 겹치는 정답 칸까지 넓히고, 서로 겹치는 칸은 하나로 합친다
        var boxes = new List<ReadingSyntaxCompareBox>();
        // Each wrong student cell grows to cover every coded answer cell it overlaps; student
        // [1,2] over answers [0,1] and [2] gives a box over pieces 0 to 2.
        foreach (var m in studentCells.Where(m => !m.Ok).OrderBy(m => m.From))
        {
            var (a, b) = (m.From, m.To);
            foreach (var an in answerCells.Where(an => !an.IsPlain && an.To >= a && an.From <= b))
            { a = Math.Min(a, an.From); b = Math.Max(b, an.To); }
            var last = boxes.LastOrDefault();
            // The cells are visited by start piece, so a box that reaches back into the previous
            // box is merged into it rather than drawn twice.
            if (last != null && a <= last.To) last.To = Math.Max(last.To, b);
            else boxes.Add(new ReadingSyntaxCompareBox { From = a, To = b });
        }

        // 끊기 메모 — 칸마다 끊기 칩은 마지막 칸에만 두고, 그 칸에 든 정답 조각을 적는다
        foreach (var box in boxes)
        {
            var owned = studentCells.Where(m => m.IsCut && m.From >= box.From && m.To <= box.To).OrderBy(m => m.From).ToList();
            // When several wrong cuts fall in one box, only the last one keeps its "끊기" chip.
            foreach (var m in owned.Take(owned.Count - 1)) m.Chip = "";
            // One note is added per box that holds a wrong cut, listing the answer chunks that lie
            // wholly inside that box.
            if (owned.Count > 0) cutNotes.Add(string.Join(" / ", answers.Where(a => a.idx.Length > 0 && pieceOf[a.idx.Min()] >= box.From && pieceOf[a.idx.Max()] <= box.To).Select(a => wordsOf(a.idx))));
        }

        // 묶음 — 정답과 학생이 함께 끊은 자리마다 새 묶음
        var compareStarts = breaks.Select((b, p) => (b, p)).Where(x => aStarts.Contains(x.b) && sStarts.Contains(x.b)).Select(x => x.p).ToList();
        for (int g = 0; g < compareStarts.Count; g++)
        {
            // Each group runs up to the piece before the next shared start, and the last group
            // runs to the final piece.
            int p0 = compareStarts[g], p1 = g + 1 < compareStarts.Count ? compareStarts[g + 1] - 1 : breaks.Count - 1;
            bool Inside(int f, int t) => f >= p0 && t <= p1;
            var group = new ReadingSyntaxCompareGroup { IsFirst = g == 0 };
            for (int p = p0; p <= p1; p++)
            {
                int w = breaks[p], next = p + 1 < breaks.Count ? breaks[p + 1] : wordCount;
                group.Pieces.Add(new ReadingSyntaxComparePiece { Words = wordsOf(Enumerable.Range(w, next - w)),
                    AnswerStart = answerCells.Any(a => a.From == p), AnswerEnd = answerCells.Any(a => a.To == p) });
            }
            // Only cells that lie wholly within the group's pieces are added, and they pass
            // through Shift(p0), just as the boxes below are rebased by subtracting p0.
            foreach (var a in answerCells.Where(a => Inside(a.From, a.To)).OrderBy(a => a.From)) group.Answers.Add(a.Shift(p0));
            foreach (var m in studentCells.Where(m => Inside(m.From, m.To)).OrderBy(m => m.From)) group.Mines.Add(m.Shift(p0));
            foreach (var b in boxes.Where(b => Inside(b.From, b.To))) group.SynBoxes.Add(new ReadingSyntaxCompareBox { From = b.From - p0, To = b.To - p0 });
            // 한글 — 틀린 칸마다 KorBoxes
            foreach (var an in group.Answers.Where(an => an.HasKor && !an.KorOk))         group.KorBoxes.Add(new ReadingSyntaxCompareBox { From = an.From, To = an.To });
            groups.Add(group);
        }
        return (groups, cutNotes);
    }

    /// <summary>채점 결과가 없을 때 EngChunk·SyntaxChunk의 '/' 조각으로 짓는 정답 줄.</summary>
    static List<(int[] idx, string code, string kind)> AnswersFromBook(ReadingSyntaxResultInput input)
    {
        var engChunks = SplitSlash(input.EngChunk);
        var codes     = SplitSlash(input.SyntaxChunk);
        var answers   = new List<(int[] idx, string code, string kind)>();
        // pos moves forward by each chunk's word count, so "I / like apples" gives the index sets
        // [0] and [1,2].
        int pos = 0;
        for (int c = 0; c < engChunks.Length; c++)
        {
            int len = engChunks[c].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // If SyntaxChunk has fewer parts than EngChunk, the extra chunks get a blank code, and
            // the kind is always blank on this path.
            answers.Add((Enumerable.Range(pos, len).ToArray(), c < codes.Length ? codes[c] : "", ""));
            pos += len;
        }
        return answers;
    }

    /// <summary>'/'로 잘린 조각 — 앞뒤 공백을 떼고 빈 조각은 버린다.</summary>
    static string[] SplitSlash(string s)
        => string.IsNullOrWhiteSpace(s) ? [] : s.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
}
