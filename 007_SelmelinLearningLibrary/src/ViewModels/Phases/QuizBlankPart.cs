namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>빈칸 문제의 한 조각. 칸이면 IsBox, 아니면 글 조각이다.</summary>
public sealed record QuizBlankPart(string Text, bool IsBox, bool GapBefore)
{
    /// <summary>
    /// Always the opposite of IsBox, so every part is either a box or text.
    /// </summary>
    public bool IsWord => !IsBox;
}
