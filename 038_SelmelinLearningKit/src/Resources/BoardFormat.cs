using System.Globalization;

namespace Selmelin.Learning.Kit.Resources;

/// <summary>기록 게시판(포인트·학습 기록) 줄의 글 모양.</summary>
public static class BoardFormat
{
    private static readonly CultureInfo Ko = CultureInfo.GetCultureInfo("ko-KR");

    /// <summary>예: 3월 5일 (수) 14:07</summary>
    public static string RowDate(DateTime at) => at.ToString("M월 d일 (ddd) HH:mm", Ko);
}
