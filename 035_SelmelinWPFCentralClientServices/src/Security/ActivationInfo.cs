namespace Selmelin.WPF.CentralClient.Services.Security;

/// <summary>활성화 기록 — 앱 종류, 이 PC 의 핑거프린트, 학원, 인가코드, 미니 서버 역할.</summary>
public record ActivationInfo(
    string AppType,
    string DeviceFingerprint,
    int? AcademyId,
    string? AcademyName,
    DateTime ActivatedAt,
    string? Code = null,
    string? MiniServerRole = null);
