using System.Text.Json;
using System.Text.Json.Serialization;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.WPF.AppHost.Services.Network.ApiClients;

/// <summary>미니서버의 매장 상태·폐원 잠금·조용한 학원 경고 API 클라이언트.</summary>
public sealed class AcademyLockApiClient
{
    private readonly IApiService _api;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public AcademyLockApiClient(IApiService api) => _api = api;

    /// <summary>상태·잠금·조용함 경고를 한 번에 읽는다. 못 읽으면 정상(OK) 값으로 낙관한다.</summary>
    public async Task<LockInfo> GetAsync()
    {
        // Any failure, including malformed JSON, reads as OK and unlocked, so an unreachable
        // server never locks the app.
        try
        {
            var json = await _api.GetAsync("api/academy/lock");
            // A JSON body of "null" also maps to Open.
            return JsonSerializer.Deserialize<LockInfo>(json, JsonOpts) ?? LockInfo.Open;
        }
        catch { return LockInfo.Open; }
    }

    /// <summary>미니서버가 알려 준 잠금·상태 정보.</summary>
    /// <param name="Status">OK | WARN | SUSPENDED | SEIZED | CLOSED</param>
    public sealed record LockInfo(
        string Status,
        bool Locked,
        DateTime? LockedAt,
        bool WarnSilence,
        int SilentDays,
        int SilentLockDays)
    {
        /// <summary>조회 실패·미도착 시 쓰는 '정상' 값.</summary>
        public static LockInfo Open => new("OK", false, null, false, 0, 0);
    }
}
