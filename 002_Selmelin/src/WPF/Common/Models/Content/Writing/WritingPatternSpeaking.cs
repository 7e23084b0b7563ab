/*
 * Holds one English sentence with its Korean meaning and audio clip for pattern speaking in a
 * writing unit, ordered by SentenceNo.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingPatternSpeaking
{
    public int PatternId { get; set; }
    public int CourseId { get; set; }
    public int UnitId { get; set; }           // writing_units.unit_id
    public int SentenceNo { get; set; }
    public string SentenceEn { get; set; } = "";
    public string SentenceKo { get; set; } = "";
    public string AudioClipUrl { get; set; } = "";
    public int IsActive { get; set; }
}
