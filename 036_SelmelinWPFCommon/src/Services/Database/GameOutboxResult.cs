namespace Selmelin.WPF.Common.Services.Database;

/// <summary>Result_Session 한 틀 + Game_Result 한 줄을 같이 든다 — sp_write_game_result는 둘을 한
/// 덩이로 들인다(결과 묶기 ①). 둘의 시작·마침 때만 '보낼 준비가 됐다'가 되는 분리 결과다.</summary>
public sealed class GameOutboxResult
{
    public long   ResultId    { get; set; }
    public int    StudentId   { get; set; }
    public string GameCode    { get; set; } = "";
    public string GroupCode   { get; set; } = "";
    public int    CatchCount  { get; set; }
    public int    MissCount   { get; set; }
    public int    PlaySeconds { get; set; }
    public string EndReason   { get; set; } = "";
    public string ResultUid     { get; set; } = "";
    /// <summary>
    /// This is taken from the device clock and not the database clock, so it can drift from server
    /// time.
    /// </summary>
    public string StartedAt     { get; set; } = "";   // = Game_Result.played_at 자리(DB 시계로 안 받는다)
    public string CompletedAt   { get; set; } = "";
}

/// <summary>Game_Wrong_Answer 한 줄 — 틀 만들 때는 없고(ID) 덩이를 만드는 시점의 답들로만 한 자리에 쌓인다.</summary>
public sealed class GameWrongAnswerRow
{
    /// <summary>
    /// WordJson holds a JSON text kept as a string and is not parsed here.
    /// </summary>
    public string AnswerText { get; set; } = "";
    public string WordJson   { get; set; } = "";
    public string AnsweredAt { get; set; } = "";
}
