namespace Selmelin.WPF.Common.Models.Content.Common;

/// <summary>
/// V_KoreanMeaningSyn VIEW 한 행. 빈칸뚫기 양쪽 선택지 공통 풀.
/// </summary>
public class KoreanMeaningSynEntry
{
    /// <summary>
    /// Several words can share one GroupId, which groups them as one synonym set.
    /// </summary>
    public int GroupId { get; set; }
    public string Word { get; set; } = "";
}
