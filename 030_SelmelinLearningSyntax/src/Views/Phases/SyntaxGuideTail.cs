namespace Selmelin.Learning.Syntax.Views.Phases
{
    /// <summary>가이드 꼬리 방향.</summary>
    public enum SyntaxGuideTail
    {
        /// <summary>아래쪽 꼬리 — 말풍선이 타깃 위쪽.</summary>
        Down,
        /// <summary>위쪽 꼬리 — 말풍선이 타깃 아래쪽.</summary>
        Up,
        /// <summary>
        /// No tail is drawn.
        /// </summary>
        None,
    }
}
