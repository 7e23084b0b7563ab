namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>문의 목록 조회 결과.</summary>
public record InquiryListResult(bool Success, string Status, List<InquiryListItemDto> Inquiries);
