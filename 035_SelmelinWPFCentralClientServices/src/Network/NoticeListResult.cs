namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>읽기 전용 공지 목록 조회 결과.</summary>
public record NoticeListResult(bool Success, string Status, List<NoticeListItemDto> Notices);
