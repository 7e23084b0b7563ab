namespace Selmelin.WPF.Common.Models.Log;

/// <summary>
/// 리딩 문항 하나의 기록(DATA_READING_LOG). StepType 은 READ · KOR_EXAM · READ_ALONG · SYNTAX,
/// ItemId 는 그 단계의 문장(READ 는 단원) id, 점수는 0~100.
/// </summary>
public class ReadingLogEntry
{
    public long LogId { get; set; }
    public int StudentId { get; set; }
    public string StepType { get; set; } = "";
    public int ItemId { get; set; }
    public string? StudentInput { get; set; }
    public bool IsCorrect { get; set; }
    public int Score { get; set; }
    public string AnsweredAt { get; set; } = "";
    public List<ReadingLogChunkEntry> Chunks { get; set; } = new();
}

/// <summary>SYNTAX 기록의 덩어리 하나(DATA_READING_LOG_CHUNK) — 구문 기록의 덩어리와 같은 꼴.</summary>
public class ReadingLogChunkEntry : SyntaxLogChunkEntry
{
}
