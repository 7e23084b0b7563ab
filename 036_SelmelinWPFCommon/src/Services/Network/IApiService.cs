/*
 * Raw HTTP calls to the mini server: each returns the whole response message, so callers check the
 * status and dispose it.
 */
using System.Net.Http;

namespace Selmelin.WPF.Common.Services.Network;

/// <summary>미니서버 API. 주소는 구현이 정한다.</summary>
public partial interface IApiService
{
    Task<HttpResponseMessage> GetRawAsync(string endpoint);
    Task<HttpResponseMessage> PostRawAsync(string endpoint, object body);
    Task<HttpResponseMessage> PutRawAsync(string endpoint, object body);
    Task<HttpResponseMessage> DeleteRawAsync(string endpoint);
}
