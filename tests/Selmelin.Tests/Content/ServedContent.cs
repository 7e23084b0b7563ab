using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Content;

/// <summary>
/// The content database as the stand-in's CDN serves it, downloaded once per test run into the folder
/// the program's <see cref="ContentDatabaseService"/> reads.
/// </summary>
internal static class ServedContent
{
    private static readonly Lazy<string> Downloaded = new(() =>
    {
        Directory.CreateDirectory(AppConfig.ContentDbFolder);
        var path = Path.Combine(AppConfig.ContentDbFolder, "selmelin_content.db");
        using var http = new HttpClient();
        File.WriteAllBytes(path, http.GetByteArrayAsync(AppHost.Central.StandIn + "/cdn/content/selmelin_content.db").GetAwaiter().GetResult());
        return path;
    });

    public static string DbPath => Downloaded.Value;

    /// <summary>The program's content service over the served database.</summary>
    public static ContentDatabaseService Service(string logDir)
    {
        _ = Downloaded.Value;
        return new ContentDatabaseService(new LogService(logDir));
    }
}
