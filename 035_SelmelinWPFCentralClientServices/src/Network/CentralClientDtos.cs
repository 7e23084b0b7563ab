/*
 * Immutable records describe the results of network calls for book orders, CDN passes and app
 * version checks. Positional parameters become init-only properties, and parameters that default
 * to null may be left out when constructing a record.
 */
using System;
using System.Collections.Generic;

namespace Selmelin.WPF.CentralClient.Services.Network
{
    /// <summary>
    /// Record equality compares Lines by reference, so two orders whose lines match but sit in
    /// separate lists are not equal.
    /// </summary>
    public record BookOrderItemDto(
        int OrderId,
        string OrderNo,
        DateTime OrderedAt,
        string Status,
        string Address,
        string Memo,
        int TotalAmount,
        DateTime UpdatedAt,
        List<BookOrderLineItemDto> Lines);

    public record BookOrderListResult(
        bool Success,
        string Status,
        List<BookOrderItemDto> Orders);

    public record BookOrderCancelResult(
        bool Success,
        string Status,
        string? Message = null);

    public record CdnPassResult(
        bool Success,
        string Status,
        string Query,
        DateTime? ExpiresAt,
        string? ContentKey = null,
        int? TtlMinutes = null);

    /// <summary>
    /// The hash, manifest and pass fields are null when the caller leaves them out.
    /// </summary>
    public record AppVersionCheckResult(
        string LatestVersion,
        bool UpdateAvailable,
        bool ForceUpdate,
        string DownloadUrl,
        string? Sha256 = null,
        string? ManifestUrl = null,
        string? ManifestSha256 = null,
        string? AppsPassQuery = null);
}
