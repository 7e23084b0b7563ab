/*
 * Sends HTTP requests to the mini server through one shared HttpClient and switches that client
 * when the mini server's address changes. The address comes from the address stored by discovery,
 * then from the configured seed, and can be set by hand or reset. Every request is a delegate that
 * takes the current client, so a failed send can be run again on a rebuilt client once broadcast
 * discovery finds a new address. Rebuilding copies the activation headers and the bearer token
 * onto the new client. Responses are read for the server time, the content version and 401s.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Network;

/// <summary>
/// 미니서버(HTTP) 호출 담당. 주소가 바뀌면 `RebuildHttpClient`
/// 한 번으로 HttpClient를 교체한다.
///
/// 연결이 끊기면 방송을 다시 듣고 새 주소로 이어간다(SendWithSelfHealAsync).
/// </summary>
public partial class ApiService : IApiService
{
    private HttpClient _http;
    private string? _authToken;
    private readonly string _appType;
    private readonly IConfiguration _config;
    private readonly LogService _log;
    private readonly ICentralServerApiService _central;
    private DateTime _discoveryFailedAtUtc = DateTime.MinValue;
    private DateTime _pinRefreshedAtUtc = DateTime.MinValue;

    public ApiService(IConfiguration config, string appType, LogService log, ICentralServerApiService central)
    {
        // A null app type becomes an empty string, lowercased. This value is the key for the
        // discovery check, the activation store and the X-Selmelin-AppType header.
        _appType = (appType ?? "").ToLowerInvariant();
        _config = config;
        _log = log;
        _central = central;

        // The client has to exist before RefreshActivationHeaders runs, because SetHeader writes
        // into _http.DefaultRequestHeaders.
        _http = CreateHttpClient(ResolveBaseUrl());
        RefreshActivationHeaders();
    }

    private string? ResolveBaseUrl()
    {
        // 탐색으로 저장해 둔 주소가 먼저이고, appsettings 주소는 '씨앗'(기본값)이다.
        if (MiniServerAddressStore.UsesDiscovery(_appType))
        {
            var stored = MiniServerAddressStore.Load();
            if (stored != null)
            {
                _log.Info($"[ApiService] 주소 결정 — 탐색메모지 {stored}");
                return stored;
            }
        }

        // Reached when discovery is off for this app type or nothing is stored yet.
        var baseUrl = _config["MiniServerBaseUrl"];
        if (baseUrl == null)
        {
            _log.Info("[ApiService] MiniServerBaseUrl 없음 — 이 앱은 미니서버를 쓰지 않는다");
            return null;
        }
        // If Normalize rejects the configured string, the raw string is used as it is.
        var normalized = MiniServerAddressStore.Normalize(baseUrl) ?? baseUrl;
        _log.Info($"[ApiService] 주소 결정 — appsettings 씨앗 {normalized}");
        return normalized;
    }

    /// <summary>
    /// The base URL may be null, and each request gets a 15-second timeout.
    /// </summary>
    private static HttpClient CreateHttpClient(string? baseUrl) =>
        MiniServerHttp.CreateClient(baseUrl, TimeSpan.FromSeconds(15));

    /// <summary>
    /// 주소가 바뀌면 HttpClient를 새로 만든다.
    /// </summary>
    private void RebuildHttpClient(string? baseUrl)
    {
        // The new client gets the headers and token before the old one is disposed, because
        // Authorization and the X-Selmelin headers live on the old client.
        var old = _http;
        _http = CreateHttpClient(baseUrl);
        RefreshActivationHeaders();
        // Puts the cached token back as the Authorization header on the new client.
        SetAuthToken(_authToken);
        old.Dispose();
    }

    private async Task<T> DiscoverAndRetryAsync<T>(
        Func<HttpClient, Task<T>> send, Stopwatch sw, Exception original, string why)
    {
        // Prefix for the log lines. An empty reason adds nothing, and "login" becomes "login ".
        string tag = why.Length > 0 ? why + " " : "";
        // 탐색이 실패한 뒤 쿨다운 동안은 다시 탐색하지 않고 원래 예외만 다시 던진다.
        if (DateTime.UtcNow - _discoveryFailedAtUtc < DiscoveryCooldown)
        {
            _log.Info($"[ApiService.자가치유] {tag}방송 탐색 쿨다운(60초) 중 → 원래 실패 유지");
            // Throw keeps the original stack trace and never returns, so the lines below run only
            // when no guard fires.
            ExceptionDispatchInfo.Capture(original).Throw();
        }
        sw.Restart();
        var academyCode = ActivationStore.AcademyCodeOf(_appType);
        if (academyCode == null)
        {
            _log.Info($"[ApiService.자가치유] 활성화 정보(학원 번호)가 없어 {tag}방송 탐색 생략 → 원래 실패 유지");
            ExceptionDispatchInfo.Capture(original).Throw();
        }
        // The ! is sound because a null code has already thrown above.
        var discovered = await MiniServerDiscovery.DiscoverAsync(academyCode!);
        if (discovered == null)
        {
            _log.Info($"[ApiService.자가치유] {tag}방송 탐색 실패 — {sw.Elapsed.TotalSeconds:F1}초 → 원래 실패 유지");
            // Starts the 60-second cooldown checked above.
            _discoveryFailedAtUtc = DateTime.UtcNow;
            ExceptionDispatchInfo.Capture(original).Throw();
        }
        _log.Info($"[ApiService.자가치유] {tag}방송 탐색 성공 — {sw.Elapsed.TotalSeconds:F1}초 / 새 주소={discovered}");
        _discoveryFailedAtUtc = DateTime.MinValue;
        MiniServerAddressStore.Save(discovered!);   // 다음 기동에도 바로 쓰도록 저장
        RebuildHttpClient(discovered);
        // Runs on the rebuilt client. A failure here is not retried by this method and goes to the
        // caller.
        return await send(_http);
    }

    /// <summary>
    /// 미니서버 주소를 손으로 지정한다. 저장한 뒤 HttpClient를 교체한다.
    /// </summary>
    public bool UseAddress(string baseUrl)
    {
        // If the address can't be normalized or saved, this returns false and the current client
        // and cooldown stay as they are.
        var normalized = MiniServerAddressStore.Normalize(baseUrl);
        if (normalized == null) return false;
        if (!MiniServerAddressStore.Save(normalized)) return false;
        _discoveryFailedAtUtc = DateTime.MinValue; // 쿨다운 해제 — 사람이 주소를 바꿨으니 자가치유가 다시 탐색할 수 있게
        RebuildHttpClient(normalized);
        _log.Info($"[ApiService] 주소 직접 지정 — {normalized}");
        return true;
    }

    /// <summary>
    /// 저장된 주소를 지우고 처음 규칙대로 주소를 다시 정한다.
    /// </summary>
    public void ResetAddress()
    {
        MiniServerAddressStore.Clear();
        var baseUrl = ResolveBaseUrl();
        // If no address can be found any more, the old client and its base address stay in use.
        if (baseUrl != null) RebuildHttpClient(baseUrl);
        _log.Info($"[ApiService] 주소 초기화 — {baseUrl}");
    }

    /// <summary>
    /// 본사에 이 학원 미니서버의 지문을 다시 묻는다. 지문이 붙으면 true.
    /// </summary>
    private async Task<bool> RefreshCertPinAsync()
    {
        var activation = ActivationStore.Load(_appType);
        // Any failure inside returns false instead of throwing, and the caller keeps its original
        // error.
        if (activation?.Code == null)
        {
            _log.Info("[ApiService.자가치유] 활성화 정보가 없어 지문을 물을 수 없다 → 원래 실패 유지");
            return false;
        }
        try
        {
            var result = await _central.CheckActivationRoleAsync(activation.Code, _appType, DeviceFingerprint.Get());
            // A null result is treated the same as a refusal.
            if (result?.Success != true)
            {
                _log.Info("[ApiService.자가치유] 본사가 지문을 알려주지 못했다 → 원래 실패 유지");
                return false;
            }
            // The call has to succeed and a pin must be present after it. Success without a pin
            // still returns false.
            if (!MiniServerCertPin.HasPin)
            {
                _log.Info("[ApiService.자가치유] 본사가 아직 이 학원 미니서버 지문을 모른다 → 원래 실패 유지");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.Info($"[ApiService.자가치유] 지문 묻기 실패 — {ex.GetType().Name} → 원래 실패 유지");
            return false;
        }
    }

    /// <summary>
    /// HttpClient reports its own timeout, here 15 seconds, as TaskCanceledException, so timeouts
    /// count as connection failures as well.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException;

    /// <summary>
    /// Public so the headers can be refreshed after activation data changes. RebuildHttpClient also
    /// calls it for each new client.
    /// </summary>
    public void RefreshActivationHeaders()
    {
        SetHeader("X-Selmelin-AppType", _appType);
        SetHeader("X-Selmelin-Fp", DeviceFingerprint.Get());
        SetHeader("X-Selmelin-Code", ActivationStore.Load(_appType)?.Code);
        SetHeader("X-App-Version", AppConfig.AppVersion);
    }

    private void SetHeader(string name, string? value)
    {
        // Add on an existing name appends a second value, so the old value is removed first. A
        // blank value leaves the header absent.
        _http.DefaultRequestHeaders.Remove(name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            _http.DefaultRequestHeaders.Add(name, value);
        }
    }

    public void SetAuthToken(string? token)
    {
        // A blank or whitespace token clears both the cached token and the Authorization header.
        _authToken = string.IsNullOrWhiteSpace(token) ? null : token;
        _http.DefaultRequestHeaders.Authorization = _authToken == null
            ? null
            : new AuthenticationHeaderValue("Bearer", _authToken);
    }

    public string? GetAuthToken() => _authToken;

    public Uri? BaseAddress => _http.BaseAddress;

    public string? LastContentVersion { get; private set; }

    public event Action? Unauthorized;

    /// <summary>
    /// 응답 헤더로 서버 시각·교재 버전을 읽고, 401 이면 Unauthorized 를 알린다.
    /// </summary>
    private HttpResponseMessage Observe(HttpResponseMessage response)
    {
        // Only the first value of each header is used.
        if (response.Headers.TryGetValues("X-Selmelin-Time", out var times))
        {
            AppClock.SyncFromServer(times.FirstOrDefault());
        }
        if (response.Headers.TryGetValues("X-Selmelin-Content", out var contents))
        {
            var version = contents.FirstOrDefault()?.Trim();
            // An empty or missing version leaves the last seen version in place.
            if (!string.IsNullOrEmpty(version))
            {
                LastContentVersion = version;
            }
        }
        // A 401 on a request sent without a token raises no event.
        if (response.StatusCode == HttpStatusCode.Unauthorized && _authToken != null)
        {
            _log.Info($"[ApiService] 401 — 토큰이 더 이상 유효하지 않음 ({response.RequestMessage?.RequestUri?.PathAndQuery})");
            try
            {
                // Exceptions from subscribers are logged and swallowed, so the response still
                // reaches the caller.
                Unauthorized?.Invoke();
            }
            catch (Exception ex)
            {
                AppLog.Warn("[ApiService] Observe 실패 — 넘어감", ex);
            }
        }
        return response;
    }

    private async Task<HttpResponseMessage> ObserveAsync(Task<HttpResponseMessage> send)
    {
        var response = await send;
        return Observe(response);
    }

    /// <summary>
    /// The body is returned whatever the status code, so a non-2xx response comes back as its text.
    /// </summary>
    public Task<string> GetAsync(string endpoint) =>
        SendWithSelfHealAsync(async http =>
        {
            var response = await http.GetAsync(endpoint);
            return await Observe(response).Content.ReadAsStringAsync();
        });

    public Task<string> PostAsync(string endpoint, object body) =>
        SendWithSelfHealAsync(async http =>
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var response = await http.PostAsync(endpoint, content);
            return await Observe(response).Content.ReadAsStringAsync();
        });

    public Task<string> PatchAsync(string endpoint, object body) =>
        SendWithSelfHealAsync(async http =>
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Patch, endpoint) { Content = content };
            var response = await http.SendAsync(request);
            return await Observe(response).Content.ReadAsStringAsync();
        });

    public Task<string> DeleteAsync(string endpoint) =>
        SendWithSelfHealAsync(async http =>
        {
            var response = await http.DeleteAsync(endpoint);
            return await Observe(response).Content.ReadAsStringAsync();
        });

    /// <summary>
    /// The Raw methods hand back the response message itself, and the caller owns it. Status checks
    /// and disposal are left to the caller.
    /// </summary>
    public Task<HttpResponseMessage> PostRawAsync(string endpoint, object body) =>
        SendWithSelfHealAsync(http =>
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            return ObserveAsync(http.PostAsync(endpoint, content));
        });

    public Task<HttpResponseMessage> PutRawAsync(string endpoint, object body) =>
        SendWithSelfHealAsync(http =>
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            return ObserveAsync(http.PutAsync(endpoint, content));
        });

    public Task<HttpResponseMessage> DeleteRawAsync(string endpoint) =>
        SendWithSelfHealAsync(http => ObserveAsync(http.DeleteAsync(endpoint)));

    public Task<HttpResponseMessage> GetRawAsync(string endpoint) =>
        SendWithSelfHealAsync(http => ObserveAsync(http.GetAsync(endpoint)));

    public Task<HttpResponseMessage> PostFileRawAsync(string endpoint, string filePath, IReadOnlyDictionary<string, string> fields) =>
        SendWithSelfHealAsync<HttpResponseMessage>(http =>
        {
            // The check runs inside the delegate, so a retried send checks and reads the file
            // again.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("올릴 파일이 없습니다.", filePath);
            }
            var form = new MultipartFormDataContent();
            foreach (var field in fields)
            {
                form.Add(new StringContent(field.Value, Encoding.UTF8), field.Key);
            }
            var file = new ByteArrayContent(File.ReadAllBytes(filePath));
            file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
            form.Add(file, "file", Path.GetFileName(filePath));
            // This response does not pass through Observe, so it doesn't sync the clock, record
            // the content version or raise Unauthorized.
            return http.PostAsync(endpoint, form);
        });

    /// <summary>
    /// For example, "Clip.WAV" gives ".wav", which maps to audio/wav. Any other extension, or none
    /// at all, falls through to audio/mpeg.
    /// </summary>
    private static string GuessContentType(string filePath) =>
        Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".wav" => "audio/wav",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "audio/mpeg",
        };

    // 방송 탐색이 실패한 뒤 다시 탐색하기까지 쉬는 시간.
    private static readonly TimeSpan DiscoveryCooldown = TimeSpan.FromSeconds(60);
    // 지문 묻기를 다시 하기까지 쉬는 시간.
    private static readonly TimeSpan PinRefreshCooldown = TimeSpan.FromSeconds(60);
}
