/*
 * Holds one speaking sentence with its clips and pitch data. From the raw fields it derives an
 * aspect ratio, parsed pitch arrays and a word count.
 */
namespace Selmelin.WPF.Common.Models.Content.Speaking;

public class SpeakingSentence
{
    public int SentenceId { get; set; }
    public int UnitId { get; set; }
    public int SentenceNo { get; set; }
    public string SentenceEn { get; set; } = "";
    public string SentenceKo { get; set; } = "";
    public string SituationQuestion { get; set; } = "";
    public string? VideoClipUrl { get; set; }
    public string? AudioClipUrl { get; set; }
    public int? ClipWidth { get; set; }                                       // video 원본 픽셀폭
    public int? ClipHeight { get; set; }                                      // video 원본 픽셀높이
    /// <summary>
    /// Divides width by height, so 1920 by 1080 gives about 1.78. A null, zero or negative side
    /// gives 0.
    /// </summary>
    public double ClipAspect =>
        ClipWidth is > 0 && ClipHeight is > 0 ? (double)ClipWidth.Value / ClipHeight.Value : 0;

    // 피치곡선 정답/단어경계는 DB 문자열 컬럼(쉼표 구분) → 읽는 순간 배열.
    // 하나라도 숫자가 아니면 빈 배열.
    public string? PitchCurve { get; set; }
    public string? PitchWords { get; set; }
    public double[] PitchPoints => ParseNums(PitchCurve);
    public double[] PitchWordBounds => ParseNums(PitchWords);
    /// <summary>
    /// Invariant culture fixes the decimal point, so "0.5,1.2" parses as 0.5 and 1.2 under any
    /// system locale. The Float style tolerates spaces around each number, and empty entries such
    /// as the middle of "1,,2" are dropped.
    /// </summary>
    private static double[] ParseNums(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<double>();
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var outp = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out outp[i]))
                return Array.Empty<double>();
        return outp;
    }
    public int? SpeechStartMs { get; set; }
    public int? SpeechEndMs { get; set; }
    public int WordCount => string.IsNullOrWhiteSpace(SentenceEn) ? 0 : SentenceEn.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
    public DateTime CreatedAt { get; set; }
}
