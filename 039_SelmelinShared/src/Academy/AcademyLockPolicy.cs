namespace Selmelin.Shared.Academy;

/// <summary>
/// 학원 계약 상태(OK | WARN | SUSPENDED | SEIZED | CLOSED | TERMINATED)에 따른 잠금 규칙.
/// </summary>
public static class AcademyLockPolicy
{
    /// <summary>이 상태면 앱을 잠근다 — 정지·압류·계약 종료.</summary>
    public static bool IsLocked(string? status)
        => Upper(status) is "SUSPENDED" or "SEIZED" or "CLOSED" or "TERMINATED";

    /// <summary>이 상태면 PC 의 교재 파일도 지운다 — 계약이 끝난 경우.</summary>
    public static bool ShouldDropContent(string? status)
        => Upper(status) is "CLOSED" or "TERMINATED";

    private static string Upper(string? status) => (status ?? "").Trim().ToUpperInvariant();
}
