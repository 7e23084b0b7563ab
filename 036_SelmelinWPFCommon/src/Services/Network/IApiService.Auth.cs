namespace Selmelin.WPF.Common.Services.Network;

public partial interface IApiService
{
    /// <summary>로그인 토큰 — 이후 요청마다 싣는다. null 이면 뗀다.</summary>
    void SetAuthToken(string? token);
    void RefreshActivationHeaders();
}
