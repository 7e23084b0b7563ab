/*
 * Stores raw activation JSON in one file per app type under SelmelinFolder.Root. The app type is
 * trimmed and lowercased, so "Student " and "student" share a file.
 */
using System.IO;

namespace Selmelin.Shared.Security;

/// <summary>앱 종류마다 한 파일인 활성화 기록(activation.{appType}.json) — 글 그대로 읽고 쓴다.</summary>
public static class ActivationFile
{
    private static string PathOf(string appType)
        => Path.Combine(SelmelinFolder.Root, $"activation.{(appType ?? "").Trim().ToLowerInvariant()}.json");

    public static bool Exists(string appType) => File.Exists(PathOf(appType));

    /// <summary>파일이 없으면 null.</summary>
    public static string? ReadJson(string appType)
    {
        var path = PathOf(appType);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Creates the root folder first, and any exception becomes false instead of propagating.
    /// </summary>
    public static bool WriteJson(string appType, string json)
    {
        try
        {
            Directory.CreateDirectory(SelmelinFolder.Root);
            File.WriteAllText(PathOf(appType), json);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>지웠거나 원래 없었으면 true.</summary>
    public static bool Delete(string appType)
    {
        // File.Delete does not throw for an absent file, so a missing file also returns true.
        try
        {
            File.Delete(PathOf(appType));
            return true;
        }
        catch (Exception) { return false; }
    }
}
