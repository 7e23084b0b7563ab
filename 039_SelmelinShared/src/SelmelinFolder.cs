using System.IO;

namespace Selmelin.Shared;

/// <summary>%LocalAppData%\Selmelin — 같은 PC 의 앱들이 함께 보는 자리.</summary>
internal static class SelmelinFolder
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelin");
}
