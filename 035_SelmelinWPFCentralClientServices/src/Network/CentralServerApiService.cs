/*
 * Wraps every call to the central server as a JSON POST and returns the parsed reply, or null when
 * anything goes wrong. Each endpoint method builds an anonymous body and hands it, with a log
 * label, to PostAsync. PostAsync checks the shared breaker first, sends the request, and reports
 * any received response to the breaker as a success. Only connection errors and timeouts count as
 * failures. The two version checks add code and fingerprint from the activation record stored
 * under the constructor's app type. The role check also saves the mini-server certificate pin.
 * Student code issuing skips the breaker and returns a status value instead of null.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;
using Selmelin.Shared.Academy;

namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>
/// 중앙서버 API 서비스 구현
/// </summary>
public class CentralServerApiService : ICentralServerApiService
{
    /// <summary>
    /// Replies are read case-insensitively, so camelCase fields from the server map onto PascalCase
    /// result properties. Request bodies are serialized without these options, so anonymous member
    /// names go out exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    private readonly LogService _log;
    /// <summary>
    /// Lowercased app type, reused as the activation-store key in the version checks and as a
    /// default request header.
    /// </summary>
    private readonly string _appType;
    /// <summary>연결 차단기 — 연결 실패 1번이면 30초 동안 본사를 부르지 않는다.</summary>
    private readonly CentralBreaker _breaker = new(1, TimeSpan.FromSeconds(30), null);

    /// <summary>
    /// Throws if CentralServerBaseUrl is missing, so the service cannot exist without a base
    /// address.
    /// </summary>
    public CentralServerApiService(IConfiguration config, LogService log, string appType)
    {
        _log = log;

        // 설정(appsettings.json)의 'CentralServerBaseUrl' 에서 읽는다
        var baseUrl = config["CentralServerBaseUrl"]
            ?? throw new InvalidOperationException("appsettings.json 에 'CentralServerBaseUrl' 키가 없습니다.");

        // Endpoints start with "/", so standard Uri resolution replaces any path in the base URL;
        // only scheme, host and port are kept. The 10-second timeout shows up as
        // TaskCanceledException, which PostAsync counts as a connection failure.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(10) // 짧게
        };
        // A null app type becomes "", so the header is still sent and the store lookup key is the
        // empty string.
        _appType = (appType ?? "").ToLowerInvariant();
        _http.DefaultRequestHeaders.Add("X-Selmelin-AppType", _appType);

        // 앱 버전 자가신고
        _http.DefaultRequestHeaders.Add("X-App-Version", AppConfig.AppVersion);
    }

    /// <summary>
    /// The body carries the caller's appType, but the stored code and fingerprint are looked up by
    /// the constructor's _appType. If no activation record exists, code and deviceFingerprint are
    /// sent as null. needsPatch is always true.
    /// </summary>
    public async Task<AppVersionCheckResult?> CheckAppVersionAsync(string appType, string currentVersion, string? lastUpdateResult = null)
    {
        var info = ActivationStore.Load(_appType);
        return await PostAsync<AppVersionCheckResult>("/api/app/version-check", new
        {
            appType,
            currentVersion,
            needsPatch = true,
            code = info?.Code,
            deviceFingerprint = info?.DeviceFingerprint,
            lastUpdateResult                        // 지난 업데이트 결과 자가신고
        }, "앱 버전체크");
    }

    public async Task<ContentVersionCheckResult?> CheckContentVersionAsync(string currentContentVersion)
    {
        var info = ActivationStore.Load(_appType);
        return await PostAsync<ContentVersionCheckResult>("/api/content/version-check", new
        {
            currentContentVersion,
            code = info?.Code,
            appType = _appType,
            deviceFingerprint = info?.DeviceFingerprint
        }, "콘텐츠 버전체크");
    }

    public async Task<ActivateResult?> ActivateAsync(string code, string appType, string deviceFingerprint, bool forceReplace = false)
    {
        return await PostAsync<ActivateResult>("/api/activate", new
        {
            code,
            appType,
            deviceFingerprint,
            forceReplace
        }, "앱 활성화");
    }

    public async Task<ActivationRoleResult?> CheckActivationRoleAsync(string code, string appType, string deviceFingerprint)
    {
        // A null reply means the call was skipped, failed or had an unreadable body, so no pin is
        // saved.
        var r = await PostAsync<ActivationRoleResult>("/api/activate/role", new { code, appType, deviceFingerprint }, "역할 확인");
        // The null-conditional check covers both a null reply and Success false.
        if (r?.Success == true)
            MiniServerCertPin.Save(r.MiniServerCertThumbprint); // 역할 확인 응답에 같이 온다
        return r;
    }

    public async Task<AcademyStatusResult?> GetAcademyStatusAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<AcademyStatusResult>("/api/academy/status", new { code, appType, deviceFingerprint }, "학원 계약 상태");
    }

    public async Task<CdnPassResult?> GetCdnPassAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<CdnPassResult>("/api/cdn/pass", new { code, appType, deviceFingerprint }, "CDN 통행증");
    }

    public async Task<BookListResult?> GetBooksAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<BookListResult>("/api/books", new { code, appType, deviceFingerprint }, "교재 목록");
    }

    public async Task<BookOrderCreateResult?> CreateBookOrderAsync(string code, string appType, string deviceFingerprint,
        List<BookOrderLineReq> lines, string? address, string? memo)
    {
        return await PostAsync<BookOrderCreateResult>("/api/book-orders/create", new { code, appType, deviceFingerprint, lines, address, memo }, "교재 주문");
    }

    public async Task<BookOrderListResult?> GetBookOrdersAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<BookOrderListResult>("/api/book-orders/list", new { code, appType, deviceFingerprint }, "교재 주문 내역");
    }

    public async Task<BookOrderCancelResult?> CancelBookOrderAsync(string code, string appType, string deviceFingerprint, int orderId)
    {
        return await PostAsync<BookOrderCancelResult>("/api/book-orders/cancel", new { code, appType, deviceFingerprint, orderId }, "교재 주문 취소");
    }

    public async Task<NoticeListResult?> GetNoticesAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<NoticeListResult>("/api/notices", new { code, appType, deviceFingerprint }, "본사 공지 목록");
    }

    public async Task<NoticeReadResult?> MarkNoticeReadAsync(string code, string appType, string deviceFingerprint, int noticeId)
    {
        return await PostAsync<NoticeReadResult>("/api/notices/read", new { code, appType, deviceFingerprint, noticeId }, "본사 공지 읽음");
    }

    public async Task<AcademyBackupListResult?> GetBackupListAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<AcademyBackupListResult>("/api/backup/list", new { code, appType, deviceFingerprint }, "백업 목록");
    }

    public async Task<AcademyBackupDownloadResult?> GetBackupDownloadUrlAsync(string code, string appType, string deviceFingerprint, int backupId)
    {
        return await PostAsync<AcademyBackupDownloadResult>("/api/backup/download", new { code, appType, deviceFingerprint, backupId }, "백업 내려받기 주소");
    }

    public async Task<InquiryCreateResult?> CreateInquiryAsync(string code, string appType, string deviceFingerprint,
        string category, string title, string body)
    {
        return await PostAsync<InquiryCreateResult>("/api/inquiries",
            new { code, appType, deviceFingerprint, category, title, body }, "본사 문의 보내기");
    }

    public async Task<InquiryListResult?> GetInquiriesAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<InquiryListResult>("/api/inquiries/list", new { code, appType, deviceFingerprint }, "본사 문의 목록");
    }

    public async Task<InquiryReplyReadResult?> MarkInquiryRepliesReadAsync(string code, string appType, string deviceFingerprint)
    {
        return await PostAsync<InquiryReplyReadResult>("/api/inquiries/reply-read", new { code, appType, deviceFingerprint }, "본사 답변 봤음");
    }

    // ── 숙제 편지 ──

    /// <summary>숙제 배부 봉투 받기.</summary>
    public async Task<HomeworkSchedulePullResult?> PullHomeworkScheduleAsync(string code, string appType, string deviceFingerprint)
        => await PostAsync<HomeworkSchedulePullResult>("/api/homework/schedule/pull", new { code, appType, deviceFingerprint }, "숙제 봉투 받기");

    /// <summary>숙제 결과 편지 보내기.</summary>
    public async Task<HomeworkResultPushResult?> PushHomeworkResultsAsync(string code, string appType, string deviceFingerprint,
        IReadOnlyList<HomeworkResultLetter> items)
    {
        return await PostAsync<HomeworkResultPushResult>("/api/homework/result/push",
            new { code, appType, deviceFingerprint, items }, "숙제 결과 편지 넣기");
    }

    // ── 학생코드 발행 ──

    public async Task<IssueStudentCodeResult> IssueStudentCodeAsync(string teacherCode, string deviceFingerprint,
        string? studentRef = null)
    {
        // This call does not go through PostAsync. It runs even while the breaker is paused and
        // never reports to it.
        try
        {
            var json = JsonSerializer.Serialize(new { teacherCode, deviceFingerprint, studentRef });
            using var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var res = await _http.PostAsync("/api/code/issue-student", content);

            // 401 is checked before the general success test, so a rejected teacher PC gets its
            // own status rather than Failed.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _log.Info("학생코드 발행 거부 — 등록된 선생님 PC 가 아님(401)");
                return new IssueStudentCodeResult(IssueStudentCodeStatus.Unauthorized);
            }
            if (!res.IsSuccessStatusCode)
            {
                _log.Info($"학생코드 발행 실패 — HTTP {(int)res.StatusCode}");
                return new IssueStudentCodeResult(IssueStudentCodeStatus.Failed);
            }

            var data = JsonSerializer.Deserialize<IssueCodeResponse>(await res.Content.ReadAsStringAsync(), JsonOpts);
            // A reply with an empty or whitespace code is treated as a failure even under HTTP
            // 200.
            if (data is null || string.IsNullOrWhiteSpace(data.Code))
            {
                _log.Error("학생코드 발행 응답을 읽지 못했습니다.");
                return new IssueStudentCodeResult(IssueStudentCodeStatus.Failed);
            }
            _log.Info("학생코드 발행 완료");
            return new IssueStudentCodeResult(IssueStudentCodeStatus.Success, data.Code, data.AcademyName, data.IssuedAt);
        }
        catch (Exception ex)
        {
            _log.Info("학생코드 발행 연결 실패 (" + ex.GetType().Name + ")");
            return new IssueStudentCodeResult(IssueStudentCodeStatus.NetworkError);
        }
    }

    /// <summary>
    /// POST JSON → 응답 JSON 역직렬화.
    /// 실패하면 로그 한 줄 남기고 null. 연결 실패는 연결 차단기에 알린다.
    /// </summary>
    private async Task<T?> PostAsync<T>(string endpoint, object body, string label) where T : class
    {
        // 본사가 쉬는 중이면 10초 타임아웃을 호출마다 쌓지 않는다
        if (_breaker.IsPaused)
        {
            _log.Info(label + " 건너뜀 — 본사 쉬는 중");
            return null;
        }
        try
        {
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var res = await _http.PostAsync(endpoint, content);

            // Any status code, even 404 or 500, is reported as success, because the server was
            // reached.
            _breaker.Succeeded(); // 응답을 받았으면 본사까지 닿았다 — HTTP 오류도 여기에 해당

            // HTTP errors are logged with their numeric code only. The reply body is not read.
            if (!res.IsSuccessStatusCode)
            {
                _log.Info($"{label} 실패 — HTTP {(int)res.StatusCode}");
                return null;
            }

            // A literal JSON null body yields null. A JsonException goes to the catch block but is
            // not counted by the breaker, because it is neither of the two exception types tested
            // there.
            return JsonSerializer.Deserialize<T>(await res.Content.ReadAsStringAsync(), JsonOpts);
        }
        catch (Exception ex)
        {
            // The type pattern is tested first and && short-circuits, so Failed() runs only for
            // HttpRequestException or TaskCanceledException. For example, a timeout calls
            // Failed(); an InvalidCastException does not. Failed()'s return value decides whether
            // the log line gets the pause notice.
            var tripped = ex is HttpRequestException or TaskCanceledException && _breaker.Failed(); // 연결 실패만 차단기에 센다
            _log.Info(label + " 연결 실패 (" + ex.GetType().Name + ")" + (tripped ? " — 30초 동안 본사를 부르지 않는다" : ""));
            return null;
        }
    }
}
