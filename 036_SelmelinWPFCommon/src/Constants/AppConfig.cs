using System.IO;

namespace Selmelin.WPF.Common.Constants;

/// <summary>앱이 쓰는 폴더.</summary>
public static partial class AppConfig
{
    /// <summary>%LocalAppData%\Selmelin — 로그·설정·로컬 DB가 모이는 자리.</summary>
    public static string AppDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmelin");

    /// <summary>배포용 교재 DB(selmelin_content.db)가 놓이는 자리.</summary>
    public static string ContentDbFolder => Path.Combine(AppDataFolder, "Content");
}
