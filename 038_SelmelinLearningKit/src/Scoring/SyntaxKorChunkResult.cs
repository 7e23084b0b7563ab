/*
 * Grade for one chunk; GradeStep starts as "WRONG" and IsCorrect as false until a grader sets
 * them.
 */
namespace Selmelin.Learning.Kit.Scoring;

/// <summary>구문 해석 청크 하나의 채점 결과.</summary>
public class SyntaxKorChunkResult
{
    public int ChunkIdx { get; set; }
    public string? StudentInput { get; set; }
    public bool IsCorrect { get; set; }
    public double Score { get; set; }
    public string GradeStep { get; set; } = "WRONG";
}
