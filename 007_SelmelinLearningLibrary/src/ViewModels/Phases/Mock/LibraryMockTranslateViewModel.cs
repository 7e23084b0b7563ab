/*
 * Prepares the mock translation step for one passage. It derives header texts from the passage and
 * builds the shared translation sheet from the sentences that carry chunks. It also pairs each
 * question with the learner's saved answer as an answer card. Grading, sounds, navigation and
 * score saving go through the delegates handed to the sheet. CanOpen tells whether a passage
 * qualifies for this step.
 */
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>
/// 전국모의고사 — **번역 단계**. 번역 시트는 [LibraryTranslateViewModel]을 그대로 쓴다.
/// 시트 곁에 문제 함이 붙는다 — [Questions]에 그 지문의 문제가 놓인다.
/// </summary>
public sealed class LibraryMockTranslateViewModel : BaseViewModel
{
    public LibraryMockTranslateViewModel(MocktestPassage passage, int levelNo, int dayNo,
        MocktestDayRecord? record,
        LibraryTranslateViewModel.GradeFunc grade, ISoundEffectPlayer sounds,
        Func<int, Task>? saveScore,
        Func<Task> next, Action exit, string nextText = "다음 학습")
    {
        var q = passage.Questions.FirstOrDefault();
        string noText = MockPassageCard.NoTextOf(passage);
        // With no questions, q is null and the title ends right after the separator.
        TitleText = noText + " · " + q?.TypeTitle;
        LevelText = $"LEVEL {levelNo}";
        DayText = $"제 {dayNo} 회 · No. {passage.QueFrom}";
        PaperLine = $"{passage.ExamYear}학년도 {passage.ExamMonth}월 고1 · {noText} 지문";

        string tag = $"Level {levelNo} · 제 {dayNo} 회";
        // Only chunked sentences become lines, so a passage that passed CanOpen keeps every
        // sentence.
        Sheet = new LibraryTranslateViewModel(TitleText, PaperLine, tag,
            passage.Sentences.Where(s => s.HasChunks).Select(TranslateSentence.From),
            grade, sounds, next, exit)
        {
            NextText = nextText,
            Scored = saveScore,
        };
        // Counted from the sheet's lines after it is built.
        FootText = $"{Sheet.Lines.Count} SENTENCES · {noText}";

        Questions = passage.Questions.Select(x =>
        {
            // A question with no saved record gets null, which the card treats as unanswered.
            var mine = record?.Questions.FirstOrDefault(r => r.QuestionId == x.QuestionId);
            return new MockAnswerCard(x, mine);
        }).ToList();
    }

    /// <summary>모든 문장에 끊어 읽기가 붙은 지문만 번역으로 연다.</summary>
    public static bool CanOpen(MocktestPassage p) => p.Sentences.Count > 0 && p.Sentences.All(s => s.HasChunks);

    public LibraryTranslateViewModel Sheet { get; }
    public string TitleText { get; }
    public string LevelText { get; }
    public string DayText { get; }
    public string PaperLine { get; }
    public string FootText { get; }
    public IReadOnlyList<MockAnswerCard> Questions { get; }
}

/// <summary>문제함 한 칸 — 번호와 유형, 보기, 정답과 내 답.</summary>
public sealed class MockAnswerCard
{
    public MockAnswerCard(MocktestQuestion q, MocktestQuestionRecord? mine)
    {
        // 0 means no answer was marked during the test.
        int my = mine?.MyAnswer ?? 0;
        NoText = $"{q.QueNo}번";
        TypeText = q.TypeTitle;
        Direction = q.Direction;
        // Each choice gets its mark by position, a flag for being correct, and a flag for being
        // the learner's wrong pick. A correct pick is flagged only as the answer.
        Choices = q.Choices.Select((text, i) => new MockAnswerChoice(Marks[i], text,
            i + 1 == q.AnswerNo, i + 1 == my && my != q.AnswerNo)).ToList();
        int ans = q.AnswerNo;
        // Answer numbers outside 1 to 5 leave the text blank.
        AnswerText = ans is >= 1 and <= 5 ? "정답 " + Marks[q.AnswerNo - 1] : "";
        IsOk = my == q.AnswerNo;
        // For example, answer 3 and mine 2 show mark ② with the wrong-answer wording.
        MineText = my == 0 ? "시험 때 표시 안 함" : IsOk ? "내 답 " + Marks[my - 1] + " — 맞았어요" : "내 답 " + Marks[my - 1] + " — 틀렸어요";
    }
    private static readonly string[] Marks = ["①", "②", "③", "④", "⑤"];

    public string ExplainText { get; init; } = "";
    public string NoText { get; }
    public string TypeText { get; }
    public string Direction { get; }
    public IReadOnlyList<MockAnswerChoice> Choices { get; }
    public string AnswerText { get; }
    public bool IsOk { get; }
    public string MineText { get; }
    /// <summary>
    /// True only when ExplainText was set through its init accessor.
    /// </summary>
    public bool HasExplain => ExplainText.Length > 0;
}
