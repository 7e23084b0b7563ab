namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>공지 읽음 처리 결과.</summary>
public record NoticeReadResult(bool Success, string Status);
