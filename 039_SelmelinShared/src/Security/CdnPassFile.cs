using System.IO;

namespace Selmelin.Shared.Security;

/// <summary>CDN 통행증 봉투 파일의 자리.</summary>
public static class CdnPassFile
{
    public static string DefaultPath => Path.Combine(SelmelinFolder.Root, "cdn.pass.json");
}
