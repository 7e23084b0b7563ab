using System.Diagnostics;
using System.Net.Http;

namespace Selmelin.WPF.AppHost.Services.Network;

public partial class ApiService
{
    /// <summary>
    /// 보내고, 실패하면 한 번 고쳐 본다 — 인증서 지문이 어긋났으면 본사에 지문을 다시 묻고,
    /// 연결이 안 되면(주소를 찾아 다니는 앱만) 방송으로 미니서버를 다시 찾는다. 고친 뒤 한 번만 다시 보낸다.
    /// </summary>
    private async Task<T> SendWithSelfHealAsync<T>(Func<HttpClient, Task<T>> send)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            return await send(_http);
        }
        catch (Exception ex) when (MiniServerHttp.IsCertFailure(ex))
        {
            if (DateTime.UtcNow - _pinRefreshedAtUtc < PinRefreshCooldown)
            {
                _log.Info("[ApiService.자가치유] 인증서 지문 불일치 — 지문 묻기 쿨다운(60초) 중 → 원래 실패 유지");
                throw;
            }
            _pinRefreshedAtUtc = DateTime.UtcNow;
            _log.Info("[ApiService.자가치유] 인증서 지문 불일치 — 본사에 지문을 다시 묻는다");
            if (!await RefreshCertPinAsync()) throw;
            return await send(_http);
        }
        catch (Exception ex) when (IsConnectionFailure(ex) && MiniServerAddressStore.UsesDiscovery(_appType))
        {
            return await DiscoverAndRetryAsync(send, sw, ex, "연결 실패 —");
        }
    }
}
