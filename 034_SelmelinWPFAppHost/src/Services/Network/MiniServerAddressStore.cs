using System.IO;
using System.Text.Json;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Network;

/// <summary>
/// 찾은 학원 미니서버 주소를 디스크에 두고 다음 실행에서 바로 쓴다.
/// </summary>
public static class MiniServerAddressStore
{
    private const string FileName = "miniserver.address.json";

    private static string FilePath => Path.Combine(AppConfig.AppDataFolder, FileName);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// 이 앱이 주소를 찾아 다니는지.
    /// 학원 앱은 항상 찾는다. 선생님 앱은 미니서버 주입판으로만 찾는다.
    /// </summary>
    public static bool UsesDiscovery(string appType)
    {
        // Null and case or spacing variants are accepted, so " Academy " counts as academy.
        var at = (appType ?? "").Trim().ToLowerInvariant();
        if (at == "academy") return true;
        return at == "teacher" && ActivationStore.IsMiniServerClient(at);
    }

    /// <returns>캐시에 든 주소. 없거나 깨졌으면 null.</returns>
    public static string? Load()
    {
        try
        {
            // A missing file, bad JSON or a blank BaseUrl all give null, so the caller falls back
            // to discovery.
            if (!File.Exists(FilePath)) return null;
            var info = JsonSerializer.Deserialize<MiniServerAddressInfo>(File.ReadAllText(FilePath), JsonOpts);
            if (info == null || string.IsNullOrWhiteSpace(info.BaseUrl)) return null;
            // 저장된 주소에 예전 포트가 남아 있어도 Normalize 가 현재 포트로 옮긴다.
            return Normalize(info.BaseUrl);
        }
        catch { return null; }
    }

    /// <summary>받은 주소를 미니서버 원점(origin) 형태로 다듬는다.</summary>
    public static string? Normalize(string raw)
    {
        var t = (raw ?? "").Trim().TrimEnd('/');
        if (t.Length == 0) return null;
        // Input without a scheme is treated as https before parsing.
        if (!t.Contains("://", StringComparison.Ordinal)) t = "https://" + t;

        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)) return null;
        // Other schemes such as ftp are rejected even when they parse.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        if (string.IsNullOrWhiteSpace(uri.Host)) return null;
        // 들어온 주소에서는 호스트만 쓰고, 포트는 Shared.Academy.MiniServerPorts 가 정한다.
        return Shared.Academy.MiniServerPorts.BaseUrl(uri.Host);
    }

    /// <summary>
    /// Returns false instead of throwing on any IO or serialization error. The address is written
    /// as given, and Load normalizes it on read.
    /// </summary>
    public static bool Save(string baseUrl)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.AppDataFolder);
            var info = new MiniServerAddressInfo(baseUrl, AppClock.Now);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(info, JsonOpts));
            return true;
        }
        catch { return false; }
    }

    /// <summary>캐시된 주소가 틀렸다고 판단됐을 때 지운다 — 다음 실행에서 다시 찾는다.</summary>
    public static void Clear()
    {
        try
        {
            // A missing file is not an error. A failed delete is only logged, so the old address
            // may come back on the next Load.
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[MiniServerAddressStore] Clear 실패 — 넘어감", ex);
        }
    }
}

/// <summary>미니서버 주소 캐시 파일의 모양.</summary>
public record MiniServerAddressInfo(string BaseUrl, DateTime SavedAt);
