/*
 * Holds one meaning-grading outcome: its score, which grading source produced it, and a
 * correctness flag.
 */
namespace Selmelin.Learning.Kit.Scoring;

public class WordMeaningScoreResult
{
    public int      Score        { get; set; }
    public string   GradingSource { get; set; } = "";  // ADMIN/CACHE/GPT/EMPTY/GPT_TIMEOUT/GPT_ERROR
    public bool     IsCorrect    { get; set; }
}
