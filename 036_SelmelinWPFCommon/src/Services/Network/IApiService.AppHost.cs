namespace Selmelin.WPF.Common.Services.Network;

public partial interface IApiService
{
    /// <summary>응답 본문을 글로 — 상태 코드는 보지 않는다.</summary>
    Task<string> GetAsync(string endpoint);
    Task<string> PostAsync(string endpoint, object body);
    string? GetAuthToken();
    Uri? BaseAddress { get; }
}
