/*
 * Positional records hold the outcomes of central-server sync calls for homework schedules,
 * homework results and inquiries, each pairing a Success flag with a Status string.
 */
using System.Text.Json;

namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>
/// Payload is kept as a raw JsonElement, so whoever reads the result parses it. Payload and
/// UpdatedAt are nullable.
/// </summary>
public record HomeworkSchedulePullResult(
    bool Success,
    string Status,
    long ScheduleVersion,
    JsonElement? Payload,
    DateTime? UpdatedAt);

public record HomeworkResultLetter(string ResultUid, string ModuleName, string Route, object Payload);

public record HomeworkResultPushResult(
    bool Success,
    string Status,
    List<string> Accepted,
    List<string> Rejected);

public record InquiryReplyReadResult(bool Success, string Status, int MarkedCount);

public record InquiryCreateResult(bool Success, string Status, int InquiryId);

public record InquiryListItemDto(
    int InquiryId,
    string Category,
    string Title,
    string Body,
    string Status,
    string? ReplyBody,
    DateTime? RepliedAt,
    DateTime CreatedAt,
    bool IsReplyRead);
