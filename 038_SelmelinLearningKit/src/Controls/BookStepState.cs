namespace Selmelin.Learning.Kit.Controls;

/// <summary>책 학습의 한 단계가 놓인 상태 — 열림, 마침, 최고 점수, 다음 차례.</summary>
public sealed record BookStepState(bool IsOpen, bool IsDone, int? Score, bool IsNext, bool IsChapter)
{
    public static BookStepState Of(bool isOpen, bool isDone, int? score, bool isNext, bool isChapter = false)
        => new(isOpen, isDone, score, isOpen && isNext, isChapter);

    public static string ScoreText(int score) => $"{score}점";
}
