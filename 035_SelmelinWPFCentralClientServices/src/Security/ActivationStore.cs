using System.Text.Json;
using Selmelin.Shared.Academy;
using Selmelin.Shared.Security;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.CentralClient.Services.Security;

/// <summary>
/// 중앙서버 활성화 정보(credential)의 로컬 저장소 — 파일 하나, JSON.
/// </summary>
public static class ActivationStore
{
    /// <summary>
    /// Case-insensitive reading lets a record written with different property casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static ActivationInfo? Load(string appType)
    {
        try
        {
            var txt = ActivationFile.ReadJson(appType);
            // A missing file gives null. Unreadable JSON throws and is caught below, so callers
            // see null for both.
            return txt is null ? null : JsonSerializer.Deserialize<ActivationInfo>(txt, JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>활성화됐고, 이 PC 의 핑거프린트와 맞는가.</summary>
    public static bool IsActivated(string appType)
    {
        // One load per check. The record must match both the requested app type and this PC's
        // current fingerprint, so a file copied from another PC does not count.
        var info = Load(appType);
        return info is not null
            && string.Equals(info.AppType, appType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(info.DeviceFingerprint, DeviceFingerprint.Get(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>저장된 학원 ID 로 만든 학원 코드 — 없으면 null.</summary>
    public static string? AcademyCodeOf(string appType)
    {
        var id = Load(appType)?.AcademyId;
        // Zero, negative and missing IDs all give null instead of a code.
        return id is > 0 ? AcademyCode.FromId(id.Value) : null;
    }

    /// <summary>저장된 역할이 미니 서버 클라이언트인가.</summary>
    public static bool IsMiniServerClient(string appType)
        => MiniServerRole.IsClient(Load(appType)?.MiniServerRole);

    /// <summary>역할 확인 결과 반영 — 활성화는 그대로 살려 두고 역할만 바꾼다.</summary>
    public static bool SaveMiniServerRole(string appType, string? role)
    {
        var cur = Load(appType);
        // Without an existing record nothing is written and the result is false. The role is only
        // attached to an activation that is already there.
        return cur is not null && Save(cur with { MiniServerRole = MiniServerRole.Normalize(role) });
    }

    public static bool Save(ActivationInfo info)
    {
        try
        {
            // The app type inside the record picks the file, not a separate argument.
            return ActivationFile.WriteJson(info.AppType, JsonSerializer.Serialize(info, JsonOpts));
        }
        catch { return false; }
    }

    /// <summary>
    /// credential 파일 지우기 — 실패하면 경고만 남기고 넘어간다.
    /// </summary>
    public static void Clear(string appType)
    {
        // A failed delete leaves the old record in place. Later Load and IsActivated calls still
        // see it.
        if (!ActivationFile.Delete(appType))
            AppLog.Warn("[ActivationStore] Clear 실패 — 넘어감");
    }
}
