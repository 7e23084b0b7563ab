// ============================================================
// DeviceFingerprint — 이 PC 의 지문.
// 실제 계산은 Shared/Security/DeviceFingerprint 가 한다 —
// 같은 지문을 쓰도록 여기서 다시 잡지 않는다.
// ============================================================

using Selmelin.Shared.Security;

namespace Selmelin.WPF.CentralClient.Services.Security;

/// <summary>
/// Thin pass-through, so this client and shared code always compare the same fingerprint value.
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>
    /// The value is compared case-insensitively in ActivationStore.IsActivated.
    /// </summary>
    public static string Get() => Selmelin.Shared.Security.DeviceFingerprint.Get();

    /// <summary>직전 Get() 이 어디서 나왔는지 — 로그 추적용.</summary>
    public static string LastSourceInfo => Selmelin.Shared.Security.DeviceFingerprint.LastSourceInfo;
}
