using System.Net;
using System.Net.Sockets;
using System.Text;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Network;

/// <summary>
/// 한 매장 안에서 학원 미니서버의 주소를 찾는다 (프로토콜: Shared.Academy.MiniServerDiscoveryProtocol).
/// 학원 코드를 묻는 브로드캐스트를 쏘고, 제 코드라고 답한 응답자의 IP 를 돌려준다.
/// </summary>
public static class MiniServerDiscovery
{
    private const int Port = 5000;
    private const int TimeoutMs = 2000;
    private const int MaxAttempts = 2;

    /// <summary>
    /// 답이 올 때까지 최대 MaxAttempts회(각 ~2초) 찾는다. 못 찾으면 null.
    /// </summary>
    /// <returns>미니서버 주소. 못 찾으면 null.</returns>
    public static async Task<string?> DiscoverAsync(string academyCode)
    {
        // Each attempt sends a new broadcast. An exception in one attempt is logged, and the next
        // attempt still runs. The worst case is about MaxAttempts × TimeoutMs = 4 seconds.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // Only the replying IP is kept. The port comes from MiniServerPorts.BaseUrl.
                if (await TryOnceAsync(academyCode) is { } ip)
                    return MiniServerPorts.BaseUrl(ip);
            }
            catch (Exception ex) { AppLog.Warn("[MiniServerDiscovery] DiscoverAsync 실패 — 넘어감", ex); }
        }
        return null;
    }

    private static async Task<string?> TryOnceAsync(string academyCode)
    {
        using var udp = new UdpClient();
        // Sending to the broadcast address needs this flag.
        udp.EnableBroadcast = true;

        var query = Encoding.ASCII.GetBytes(MiniServerDiscoveryProtocol.Request(academyCode));
        await udp.SendAsync(query, query.Length,
            new IPEndPoint(IPAddress.Broadcast, Port));

        // 받은 답이 요청한 학원 것일 때까지만 받는다.
        using var cts = new CancellationTokenSource(TimeoutMs);
        // The timeout covers the whole receive loop, so ignored replies still use up the same 2
        // seconds.
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(cts.Token);
                var code = MiniServerDiscoveryProtocol.ParseReply(
                    Encoding.ASCII.GetString(reply.Buffer));
                if (!AcademyCode.Same(code, academyCode)) continue; // 엉뚱한 학원/옛 답 → 기다린다
                // The address comes from the UDP packet's sender, not from the reply text.
                return reply.RemoteEndPoint.Address.ToString();
            }
        }
        catch (OperationCanceledException)
        {
            return null; // 시간 안에 맞는 답이 없었다
        }
    }
}
