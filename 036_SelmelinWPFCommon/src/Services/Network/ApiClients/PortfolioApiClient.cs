using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selmelin.Shared.Academy;

namespace Selmelin.WPF.Common.Services.Network.ApiClients;

/// <summary>웹의 내 포트폴리오 — 하이디스에서 물을 때·말하며 배울 때·공유·박수를 잇는 클라이언트다.
/// 본 PC에는 sp_load_my_portfolio·sp_get_my_audio 같은 '읽기에만 쓰는' SP가 없어 이 PC의 SQL을
/// 부르지 않고 미니서버(apps/api)의 /api/portfolio/*로 묻는다 — sp_load_my_portfolio는 상세의 첨삭
/// 문장을 쓰니 RO 계정으로 돌릴 수 없다. 소리는 서버·응답은 SP가 맡고, 웹의 저장 흐름(app.js
/// openShare→loadAllMy / togglePortfolioClap → loadContest('mine'))을 그대로 따른다.
///
/// 성공여부: 읽기는 못 물으면 null이다 — 빈 응답과 못 물음(null)을 다르게 읽는다.
/// 쓰기(공유·박수·비우기)는 "보냈다/못 보냈다"가 결과다.</summary>
public class PortfolioApiClient
{
    /// <summary>웹 openShare(app.js)와 같은 주소 — 공유·비공유 한 자리(전용 컬럼 is_shared).</summary>
    public const string ShareEndpoint = "/api/portfolio/share";

    /// <summary>웹 togglePortfolioClap(app.js)과 같은 주소 — IsLocked=1인 내 산책에만 건다(PHP가 거른다).</summary>
    public const string ClapEndpoint = "/api/portfolio/clap";

    /// <summary>웹 deletePortfolioItem(app.js) 꼴 — 네이티브는 DELETE 대신 POST로 비운다(포트폴리오_SQL 7번).</summary>
    public const string DeleteEndpoint = "/api/portfolio/delete";

    private readonly IApiService _api;
    private readonly ILogger<PortfolioApiClient>? _logger;

    // 웹이 JSON.parse로 받는 그대로 — etc/audioUrl/nativeRecording이 없는 행에서 null이 온다.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The logger is optional; every log call uses ?. so the client works without one.
    /// </summary>
    public PortfolioApiClient(IApiService api, ILogger<PortfolioApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>내 포트폴리오 묶음(활동 중 소리 + 첨삭 문장) — 웹 sp_load_my_portfolio.</summary>
    public static string MineEndpoint(int studentId) => $"/api/portfolio/mine/{studentId}";

    /// <summary>성장 리듬(달력·그래프·묶음) — 웹 sp_load_my_portfolio_history.</summary>
    public static string HistoryEndpoint(int studentId) => $"/api/portfolio/history/{studentId}";

    /// <summary>내 산책의 소리 — 웹 /api/portfolio/my-audio 꼴.</summary>
    public static string MyAudioEndpoint(int studentId, long resultId) => $"/api/portfolio/audio/{studentId}/{resultId}";

    /// <summary>박수 자리(박수·사용자 수) — 웹 sp_get_portfolio_contest.</summary>
    public static string ContestEndpoint(int studentId) => $"/api/portfolio/contest/{studentId}";

    /// <summary>모둠 산책 소리(명예의 전당 '남 것') — 권한은 서버가 본다 — 비공유 산책은 404.</summary>
    public static string SharedAudioEndpoint(long resultId) => $"/api/portfolio/shared/{resultId}/audio";

    /// <summary>내 포트폴리오 묶음 — 못 물으면 null.</summary>
    public virtual Task<PortfolioMineResponse?> GetMineAsync(int studentId)
        => GetAsync<PortfolioMineResponse>(MineEndpoint(studentId));

    /// <summary>성장 리듬(달력·그래프·묶음) — 못 물으면 null.</summary>
    public virtual Task<PortfolioHistoryResponse?> GetHistoryAsync(int studentId)
        => GetAsync<PortfolioHistoryResponse>(HistoryEndpoint(studentId));

    /// <summary>박수 자리 — 못 물으면 null.</summary>
    public virtual Task<PortfolioContestResponse?> GetContestAsync(int studentId)
        => GetAsync<PortfolioContestResponse>(ContestEndpoint(studentId));

    /// <summary>박수 on/off — 웹 togglePortfolioClap(app.js)과 같은 한 자리. 보냈으면 true.</summary>
    public virtual async Task<bool> SetClapAsync(int studentId, long resultId, bool isOn)
    {
        // Any exception, including a network failure or the caller's cancellation, is swallowed
        // and reported as false, so a false result never says whether the server saw the clap.
        try
        {
            using var response = await _api.PostRawAsync(ClapEndpoint,
                new PortfolioClapRequest { StudentId = studentId, ResultId = resultId, IsOn = isOn });
            if (response.IsSuccessStatusCode)
                return true;
            _logger?.LogWarning("[포트폴리오] POST {Endpoint} — HTTP {Status}", ClapEndpoint, (int)response.StatusCode);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "[포트폴리오] POST {Endpoint} — 미니서버에 못 물음", ClapEndpoint); }
        // Reached both after a non-success status and after an exception; the log entry above is
        // the only way to tell the two apart.
        return false;
    }

    /// <summary>내 포트폴리오에서 비우기 — 웹 deletePortfolioItem(app.js)과 같은 한 자리. 비웠으면(이미 없어도) true.</summary>
    public virtual async Task<bool> DeleteAsync(int studentId, long resultId)
    {
        try
        {
            using var response = await _api.PostRawAsync(DeleteEndpoint,
                new PortfolioDeleteRequest { StudentId = studentId, ResultId = resultId });
            // A 404 counts as success so that a second delete of an already removed item still
            // reports true; any other non-success status is logged and returns false.
            if (response.IsSuccessStatusCode || response.StatusCode == global::System.Net.HttpStatusCode.NotFound)
                return true;
            _logger?.LogWarning("[포트폴리오] POST {Endpoint} — HTTP {Status}", DeleteEndpoint, (int)response.StatusCode);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "[포트폴리오] POST {Endpoint} — 미니서버에 못 물음", DeleteEndpoint); }
        return false;
    }

    /// <summary>내 산책의 소리 — 못 받으면 null.</summary>
    public virtual Task<byte[]?> GetMyAudioAsync(int studentId, long resultId)
        => GetBytesAsync(MyAudioEndpoint(studentId, resultId));

    /// <summary>모둠 산책의 소리 — 못 받으면 null.</summary>
    public virtual Task<byte[]?> GetSharedAudioAsync(long resultId)
        => GetBytesAsync(SharedAudioEndpoint(resultId));

    /// <summary>공유·비공유 — 웹 openShare(app.js)와 같은 한 자리. 보냈으면 true.</summary>
    public virtual async Task<bool> SetSharedAsync(int studentId, long resultId, bool isShared)
    {
        // Same pattern as SetClapAsync: only a 2xx status gives true, and an exception is logged
        // and turned into false.
        try
        {
            using var response = await _api.PostRawAsync(ShareEndpoint,
                new PortfolioShareRequest { StudentId = studentId, ResultId = resultId, IsShared = isShared });
            if (response.IsSuccessStatusCode)
                return true;
            _logger?.LogWarning("[포트폴리오] POST {Endpoint} — HTTP {Status}", ShareEndpoint, (int)response.StatusCode);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "[포트폴리오] POST {Endpoint} — 미니서버에 못 물음", ShareEndpoint); }
        return false;
    }

    /// <summary>성공해도 빈 JSON("null")으로 오면 Deserialize가 null을 낸다. 못 물으면 null.</summary>
    private async Task<T?> GetAsync<T>(string endpoint) where T : class
    {
        try
        {
            using var response = await _api.GetRawAsync(endpoint);
            // A non-success status returns null just like a thrown exception, so callers read null
            // as "could not ask" and an empty collection as a real empty answer.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[포트폴리오] GET {Endpoint} — HTTP {Status}", endpoint, (int)response.StatusCode);
                return null;
            }
            // If the body is the JSON literal null, Deserialize returns null and the caller cannot
            // tell it from a failed call; malformed JSON throws and also ends as null in the catch
            // below.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[포트폴리오] GET {Endpoint} — 미니서버에 못 물음", endpoint);
            return null;
        }
    }

    /// <summary>소리의 몸을 그대로 돌린다 — GetAsync는 텍스트로만 읽으니 소리는 따로.</summary>
    private async Task<byte[]?> GetBytesAsync(string endpoint)
    {
        try
        {
            using var response = await _api.GetRawAsync(endpoint);
            // Any non-success status returns null, so a 404 for an unshared item and an
            // unreachable server look the same to the caller.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[포트폴리오] GET {Endpoint} — HTTP {Status}", endpoint, (int)response.StatusCode);
                return null;
            }
            // The body is read as raw bytes with no text decoding, so audio data reaches the
            // caller unchanged.
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[포트폴리오] GET {Endpoint} — 소리를 못 받음", endpoint);
            return null;
        }
    }
}
