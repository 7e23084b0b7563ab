namespace Selmelin.Learning.Kit.Network;

/// <summary>
/// 관리자가 요청한 레벨 이동을 학생 기기가 반영했다고 알린다 — 서버가 기록하고 관리자 화면에 알린다.
/// </summary>
public interface ILevelMoveAck
{
    /// <summary>Never throws; a failed call is only logged and the next sync tries nothing again.</summary>
    Task AckAsync(long studentId, string area);
}
