namespace Selmelin.WPF.Common.Models.Result;

/// <summary>리딩 해석 청크 하나의 채점 — 학생 입력, 모범 답, 점수와 판정 단계.</summary>
public class ReadingChunkScore
{
    public int ChunkIdx { get; set; }
    public int Score { get; set; }
    public string GradeStep { get; set; } = "";
    public string StudentInput { get; set; } = "";
    public string AnswerInput { get; set; } = "";
}
