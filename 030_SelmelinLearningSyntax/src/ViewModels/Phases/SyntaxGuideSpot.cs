namespace Selmelin.Learning.Syntax.ViewModels.Phases
{
    /// <summary>가이드를 표시할 위치.</summary>
    public enum SyntaxGuideSpot
    {
        /// <summary>
        /// No guide is shown.
        /// </summary>
        None,
        /// <summary>원소 사이 gap 칸.</summary>
        Gap,
        /// <summary>청크 위치.</summary>
        Chunk,
        /// <summary>하단 버튼 묶음.</summary>
        Buttons,
        /// <summary>드래그 공간 중앙.</summary>
        Box,
    }
}
