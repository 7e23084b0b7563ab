using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Content;

/// <summary>The content database as the stand-in's CDN serves it, downloaded once per test run.</summary>
internal static class ServedContent
{
    private static readonly Lazy<string> Downloaded = new(() =>
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("selmelin-served-").FullName, "selmelin_content.db");
        using var http = new HttpClient();
        File.WriteAllBytes(path, http.GetByteArrayAsync(AppHost.Central.StandIn + "/cdn/content/selmelin_content.db").GetAwaiter().GetResult());
        return path;
    });

    private static readonly Lazy<string> Installed = new(() =>
    {
        Directory.CreateDirectory(AppConfig.ContentDbFolder);
        var path = Path.Combine(AppConfig.ContentDbFolder, "selmelin_content.db");
        File.Copy(DbPath, path, overwrite: true);
        return path;
    });

    public static string DbPath => Downloaded.Value;

    /// <summary>The program's content service, reading the served database from the folder the program keeps it in.</summary>
    public static ContentDatabaseService Service(string logDir)
    {
        _ = Installed.Value;
        return new ContentDatabaseService(new LogService(logDir));
    }
}
