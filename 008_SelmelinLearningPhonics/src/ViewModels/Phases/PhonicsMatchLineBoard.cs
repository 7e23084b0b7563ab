namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>선 잇기 판의 자리 — 줄마다 그림 칸(172×140)과 글자 칸이 같은 높이에 놓인다.</summary>
public static class PhonicsMatchLineBoard
{
    public const double Padding = 20;
    public const double RowHeight = 140;
    public const double RowGap = 20;
    /// <summary>그림 칸 오른쪽 끝 — 선이 나가는 자리.</summary>
    public const double PictureAnchorX = 210;
    /// <summary>글자 칸 왼쪽 끝 — 선이 들어오는 자리.</summary>
    public const double LetterAnchorX = 830;

    public static double RowTop(int row) => Padding + row * (RowHeight + RowGap);

    public static double RowCenterY(int row) => RowTop(row) + RowHeight / 2;

    public static double BoardHeight(int rows) => Padding * 2 + rows * RowHeight + Math.Max(0, rows - 1) * RowGap;
}
