namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>읽기 전용 공지 목록 항목 (Body 포함).</summary>
public record NoticeListItemDto(int NoticeId, string Title, string Body, DateTime PublishedAt, bool IsRead);
