using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Selmelin.Shared.Security;

/// <summary>
/// 이 PC 의 지문 — 윈도의 MachineGuid(없으면 machine-id, 그것도 없으면 PC 이름)를 SHA-256 으로 감싼
/// 대문자 64 hex. 같은 PC 에서는 늘 같은 값이다.
/// </summary>
public static class DeviceFingerprint
{
    private static string _lastSource = "";

    /// <summary>직전 Get() 이 쓴 재료의 이름.</summary>
    public static string LastSourceInfo => _lastSource;

    public static string Get()
    {
        var (raw, source) = ReadSource();
        _lastSource = source;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("selmelin-device|" + raw)));
    }

    private static (string Raw, string Source) ReadSource()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0)
                    return (guid.Trim().ToLowerInvariant(), "MachineGuid");
            }
            catch (Exception) { }
        }
        try
        {
            var id = File.ReadAllText("/etc/machine-id").Trim();
            if (id.Length > 0) return (id, "machine-id");
        }
        catch (Exception) { }
        return (Environment.MachineName, "MachineName");
    }
}
