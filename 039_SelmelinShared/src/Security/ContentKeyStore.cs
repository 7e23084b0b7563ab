/*
 * Keeps one content key as trimmed text in content.key under the shared Selmelin folder; Save
 * writes it, Load reads it back and Delete removes the file.
 */
using System.IO;

namespace Selmelin.Shared.Security;

/// <summary>본사가 내준 교재 DB 열쇠를 PC 에 두는 곳.</summary>
public static class ContentKeyStore
{
    public static string KeyFilePath => Path.Combine(SelmelinFolder.Root, "content.key");

    /// <summary>
    /// Any exception, including the one a null key raises on Trim, comes back as false.
    /// </summary>
    public static bool Save(string contentKey)
    {
        try
        {
            Directory.CreateDirectory(SelmelinFolder.Root);
            File.WriteAllText(KeyFilePath, contentKey.Trim());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>없거나 비었으면 null.</summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(KeyFilePath)) return null;
            var key = File.ReadAllText(KeyFilePath).Trim();
            return key.Length > 0 ? key : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Unlike Save and Load, this lets an error from the delete reach the caller.
    /// </summary>
    public static void Delete()
    {
        if (File.Exists(KeyFilePath)) File.Delete(KeyFilePath);
    }
}
