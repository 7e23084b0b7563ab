namespace Selmelin.WPF.Common.Models.Log;

/// <summary>
/// 구문 문장 1건의 채점 기록(DATA_SYNTAX_LOG). StepType 1은 시험(ListType "-"), 2는 복습(ListType "REVIEW").
/// 점수는 0~100.
/// </summary>
public class SyntaxLogEntry
{
    public int SentenceId { get; set; }
    public string ListType { get; set; } = "-";
    public int StepType { get; set; }
    public string TagCode { get; set; } = "";
    public bool IsCorrect { get; set; }
    public double SyntaxScore { get; set; }
    public double KorScore { get; set; }
    public double SentenceScore { get; set; }
    public List<SyntaxLogChunkEntry> Chunks { get; set; } = new();
}

/// <summary>정답 덩어리 하나의 기록(DATA_SYNTAX_LOG_CHUNK) — 성분과 해석.</summary>
public class SyntaxLogChunkEntry
{
    public int ChunkIdx { get; set; }
    public string ChunkCode { get; set; } = "";
    public string? StudentChunkWords { get; set; }
    public bool SyntaxCorrect { get; set; }
    public string? StudentKorInput { get; set; }
    public bool KorCorrect { get; set; }
    public double KorScore { get; set; }
    public string GradeStep { get; set; } = "WRONG";
    public string AnsweredAt { get; set; } = "";
}

/// <summary>저장된 구문 기록 한 줄 — 기록 번호·학생·시각과 함께 읽는다.</summary>
public class SyntaxLogDetail : SyntaxLogEntry
{
    public long LogId { get; set; }
    public int StudentId { get; set; }
    public string AnsweredAt { get; set; } = "";
}
