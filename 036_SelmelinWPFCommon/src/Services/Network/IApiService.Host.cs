using System.Net.Http;

namespace Selmelin.WPF.Common.Services.Network;

public partial interface IApiService
{
    /// <summary>파일 한 개와 글 칸들을 multipart 로 올린다 — 응답을 닫는 것은 부르는 쪽.</summary>
    Task<HttpResponseMessage> PostFileRawAsync(string endpoint, string filePath, IReadOnlyDictionary<string, string> fields);
}
