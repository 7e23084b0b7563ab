namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>핵심 이력 백업 아이템 DTO.</summary>
public record AcademyBackupItemDto(int Id, string Day, DateTime UploadedAt, long SizeBytes);

/// <summary>핵심 이력 백업 목록 결과.</summary>
public record AcademyBackupListResult(bool Success, string Status, List<AcademyBackupItemDto> Items);

/// <summary>핵심 이력 백업 다운로드 결과.</summary>
public record AcademyBackupDownloadResult(bool Success, string Status, string Url, long SizeBytes);
