/*
 * Declares the contract the WPF client uses to reach a central server. It covers app and content
 * version checks, activation and role lookups, and academy-scoped requests for books, orders,
 * notices, inquiries, backups and homework. Every call is asynchronous and returns a dedicated
 * result type. Most methods identify the caller with the same code, appType and deviceFingerprint
 * triple. A status enum for student code issuance follows the interface.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmelin.WPF.CentralClient.Services.Config;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.Shared.Activation;

namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>
/// 중앙 서버 API 서비스 인터페이스
/// </summary>
public interface ICentralServerApiService
{
    /// <summary>
    /// lastUpdateResult defaults to null, so callers with no prior update outcome can omit it.
    /// </summary>
    Task<AppVersionCheckResult> CheckAppVersionAsync(string appType, string currentVersion, string? lastUpdateResult = null);
    Task<ContentVersionCheckResult> CheckContentVersionAsync(string currentContentVersion);
    /// <summary>
    /// forceReplace defaults to false, so a caller must pass true explicitly to request it.
    /// </summary>
    Task<ActivateResult> ActivateAsync(string code, string appType, string deviceFingerprint, bool forceReplace = false);
    Task<ActivationRoleResult> CheckActivationRoleAsync(string code, string appType, string deviceFingerprint);
    Task<AcademyStatusResult> GetAcademyStatusAsync(string code, string appType, string deviceFingerprint);
    /// <summary>
    /// Unlike most neighbouring calls, this one is keyed by a teacher code and takes no appType;
    /// studentRef is optional and defaults to null.
    /// </summary>
    Task<IssueStudentCodeResult> IssueStudentCodeAsync(string teacherCode, string deviceFingerprint, string? studentRef = null);
    Task<CdnPassResult> GetCdnPassAsync(string code, string appType, string deviceFingerprint);
    Task<BookListResult> GetBooksAsync(string code, string appType, string deviceFingerprint);
    Task<BookOrderCreateResult> CreateBookOrderAsync(string code, string appType, string deviceFingerprint, List<BookOrderLineReq> lines, string? address, string? memo);
    Task<BookOrderListResult> GetBookOrdersAsync(string code, string appType, string deviceFingerprint);
    Task<BookOrderCancelResult> CancelBookOrderAsync(string code, string appType, string deviceFingerprint, int orderId);
    Task<NoticeListResult> GetNoticesAsync(string code, string appType, string deviceFingerprint);
    Task<NoticeReadResult> MarkNoticeReadAsync(string code, string appType, string deviceFingerprint, int noticeId);
    Task<InquiryCreateResult> CreateInquiryAsync(string code, string appType, string deviceFingerprint, string category, string title, string body);
    Task<InquiryListResult> GetInquiriesAsync(string code, string appType, string deviceFingerprint);
    Task<AcademyBackupListResult> GetBackupListAsync(string code, string appType, string deviceFingerprint);
    Task<AcademyBackupDownloadResult> GetBackupDownloadUrlAsync(string code, string appType, string deviceFingerprint, int backupId);
    Task<InquiryReplyReadResult> MarkInquiryRepliesReadAsync(string code, string appType, string deviceFingerprint);
    Task<HomeworkSchedulePullResult> PullHomeworkScheduleAsync(string code, string appType, string deviceFingerprint);
    Task<HomeworkResultPushResult> PushHomeworkResultsAsync(string code, string appType, string deviceFingerprint,
        IReadOnlyList<HomeworkResultLetter> items);
}

/// <summary>
/// issue-student-code API 상태 코드
/// </summary>
public enum IssueStudentCodeStatus
{
    /// <summary>
    /// Success is the first member and so has value 0, which means a default-initialized status
    /// reads as Success; reordering members changes their numeric values.
    /// </summary>
    Success,
    Unauthorized,  // 401 - 선생님 인증 실패
    Failed,        // 기타 실패
    NetworkError   // 네트워크 오류
}
