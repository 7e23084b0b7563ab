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

    public static string DbPath => Downloaded.Value;
}
