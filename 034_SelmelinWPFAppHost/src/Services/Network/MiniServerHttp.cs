using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.WPF.AppHost.Services.Network;

/// <summary>
/// 미니서버 HTTPS 연결에 쓰는 핸들러·클라이언트를 한곳에서 만든다.
/// 인증서는 설치기에 내장된 지문(MiniServerCertPin)과 맞는지로만 검사한다.
/// </summary>
public static class MiniServerHttp
{
    /// <summary>미니서버 TCP 연결 시간 상한.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 인증서 지문 검사를 건 소켓 핸들러를 만든다.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new SocketsHttpHandler
    {
        ConnectTimeout = ConnectTimeout,
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = Validate,
        },
    };

    /// <summary>미니서버 주소로 생성하는 HttpClient.</summary>
    public static HttpClient CreateClient(string? baseUrl, TimeSpan timeout) =>
        new HttpClient(CreateHandler()) { BaseAddress = baseUrl == null ? null : new Uri(baseUrl), Timeout = timeout };

    /// <summary>
    /// SignalR 용 WebSocket 핸드셰이크에도 같은 인증서 지문 검사를 건다.
    /// </summary>
    public static void ConfigureWebSocket(ClientWebSocketOptions options) =>
        options.RemoteCertificateValidationCallback = Validate;

    /// <summary>인증서 지문 불일치가 핸드셰이크 실패로 나타난 모양인지 — 예외 사슬을 거슬러 AuthenticationException 을 찾는다.</summary>
    public static bool IsCertFailure(Exception ex)
    {
        // Walks the inner-exception chain, because the HTTP and WebSocket layers wrap a handshake
        // failure in their own exception types.
        for (var cur = ex; cur != null; cur = cur.InnerException)
            if (cur is AuthenticationException) return true;
        return false;
    }

    /// <summary>
    /// The result depends only on the pin match. The chain and policy errors are not consulted, so
    /// a certificate passes exactly when MiniServerCertPin.Matches accepts it.
    /// </summary>
    private static bool Validate(object sender, X509Certificate? cert,
        X509Chain? _, SslPolicyErrors errors)
        => MiniServerCertPin.Matches(cert);
}
