/*
 * Holds one vocabulary word with its media, etymology, syllable and build data. From these it
 * derives a learning type and three display forms of the etymology split.
 */
namespace Selmelin.WPF.Common.Models.Content.Word;

public class WordItem
{
    public int WordId { get; set; }
    public int UnitId { get; set; }
    public string Word { get; set; } = "";
    public string Meaning { get; set; } = "";

    public string? AudioUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }       // 단어 하이라이트 비디오
    public string? EtymologySplit { get; set; }
    public string? EtymologyHints { get; set; }
    public string? SyllableSplit { get; set; }
    // 12모듈: 한 단어 본체 + 조각 분해 (word_items 에 직접 박힌 본체, 분해는 word_build_parts)
    public string? BuildBody { get; set; }
    public string? BuildBodyGloss { get; set; }
    public string PartOfSpeech { get; set; } = "";

    public List<WordBuildPart> BuildParts { get; set; } = new();
    /// <summary>
    /// Requires both a non-empty body and at least one build part.
    /// </summary>
    public bool HasBuild => !string.IsNullOrEmpty(BuildBody) && BuildParts.Count > 0;

    /// <summary>
    /// Checks in priority order: an etymology split wins over a video, a video wins over an image,
    /// and text is the fallback when none is set.
    /// </summary>
    public WordLearningType LearningType =>
        !string.IsNullOrEmpty(EtymologySplit)  ? WordLearningType.Etymology :
        !string.IsNullOrEmpty(VideoUrl)        ? WordLearningType.Video :
        !string.IsNullOrEmpty(ImageUrl)        ? WordLearningType.Image :
                                                 WordLearningType.Text;

    /// <summary>
    /// Writes one blank per dot-separated piece, so "re.turn" gives "___ . ___".
    /// </summary>
    public string EtymologyBlank =>
        !string.IsNullOrEmpty(EtymologySplit)
            ? string.Join(" . ", EtymologySplit.Split('.').Select(_ => "___"))
            : "";

    public string EtymologyGloss =>
        !string.IsNullOrEmpty(EtymologyHints)
            ? string.Join(" . ", EtymologyHints.Split('.'))
            : "";

    /// <summary>
    /// Joins the same pieces with spaced dots, so "re.turn" becomes "re . turn".
    /// </summary>
    public string EtymologyFilled =>
        !string.IsNullOrEmpty(EtymologySplit)
            ? string.Join(" . ", EtymologySplit.Split('.'))
            : "";
}
