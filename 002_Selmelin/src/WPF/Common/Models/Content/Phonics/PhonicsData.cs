/*
 * Holds one phonics word entry, linked to a step by StepId, with optional red-marked, choice and
 * meaning text.
 */
namespace Selmelin.WPF.Common.Models.Content.Phonics;

public class PhonicsData
{
    public long WordId { get; set; }
    public long StepId { get; set; }
    public int WordNo { get; set; }
    public string Word { get; set; } = string.Empty;
    public string? WordRed { get; set; }
    public string? WordChoice { get; set; }
    public string? Meaning { get; set; }
}
