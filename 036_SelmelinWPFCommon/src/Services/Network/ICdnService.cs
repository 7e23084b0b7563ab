/*
 * Async lookups by relative path that return either a signed URL or image bytes, which may be
 * null.
 */
using System.Threading.Tasks;

namespace Selmelin.WPF.Common.Services.Network;

public interface ICdnService
{
    Task<string>  GetSignedUrlAsync(string s3RelativePath);
    Task<byte[]?> GetImageBytesAsync(string s3RelativePath);
}
